/*
 * Reports an image-generation outcome: provider, success flag, image list, optional error.
 */
using System.Collections.Generic;

namespace GarneTo.Contracts.Cloud;

public sealed record ImageGenerationGatewayResponse(
    string ProviderName,
    bool Succeeded,
    IReadOnlyList<GeneratedImageResult> Images,
    string? Error = null);
