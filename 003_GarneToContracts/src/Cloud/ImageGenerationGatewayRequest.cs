namespace GarneTo.Contracts.Cloud;

/// <summary>Server-side request to the cloud image-generation gateway.</summary>
public sealed record ImageGenerationGatewayRequest(
    string Prompt,
    string CloudRunId,
    string IdempotencyKey,
    string? Size = null,
    int Count = 1);
