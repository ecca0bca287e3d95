/*
 * Describes one cloud model request: the model, its messages, an optional token limit and
 * temperature, a JSON-response flag (default on) and a reasoning level (default medium).
 */
using GarneTo.Contracts.Cloud;

namespace GarneTo.Cloud.ModelGateway.Providers;

public sealed record CloudModelCall(
    string Model,
    IReadOnlyList<ModelMessage> Messages,
    int? MaxOutputTokens = null,
    double? Temperature = null,
    bool JsonResponse = true,
    CloudReasoningLevel Reasoning = CloudReasoningLevel.Medium);
