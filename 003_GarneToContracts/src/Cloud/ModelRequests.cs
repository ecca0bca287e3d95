/*
 * Immutable records that carry chat messages, optionally with inline images, to a model and bring
 * back either a whole generated reply or streamed chunks, each reporting token usage and charged
 * credits.
 */
namespace GarneTo.Contracts.Cloud;

public sealed record ModelMessage(
    string Role,
    string Content,
    IReadOnlyList<ModelImagePart>? Images = null);

/// <summary>
/// Image bytes travel inline as base64 text, labelled with their media type.
/// </summary>
public sealed record ModelImagePart(
    string MediaType,
    string Base64Data);

/// <summary>
/// Input tokens are split into uncached and cached counts; tool charges default to zero dollars.
/// </summary>
public sealed record ModelUsage(
    long UncachedInputTokens,
    long CachedInputTokens,
    long OutputTokens,
    double ToolChargesUsd = 0);

public sealed record ModelGenerateResponse(
    string Content,
    string CloudRunId,
    string ModelCallId,
    string Capability,
    string SelectedProvider,
    string SelectedModel,
    ModelUsage Usage,
    long ChargedCredits,
    string CorrelationId,
    string? FinishReason = null);

public sealed record ModelStreamChunk(
    string Delta,
    bool IsFinal,
    string? ReasoningDelta = null,
    ModelUsage? Usage = null,
    string? FinishReason = null,
    string? SelectedProvider = null,
    string? SelectedModel = null,
    string? ModelCallId = null,
    long ChargedCredits = 0);

public sealed record ModelCapabilitiesResponse(
    IReadOnlyList<CapabilityDescriptor> Capabilities);
