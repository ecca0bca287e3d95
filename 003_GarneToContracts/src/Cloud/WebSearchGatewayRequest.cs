namespace GarneTo.Contracts.Cloud;

/// <summary>Server-side request to the cloud web-search gateway. OAuth access token must NOT be included.</summary>
public sealed record WebSearchGatewayRequest(
    string Query,
    string CloudRunId,
    string IdempotencyKey,
    int MaxResults = 5);
