namespace GarneTo.Api.Infrastructure.LLM.Cloud;

/// <summary>
/// The returned IDisposable ends the token scope that Begin started.
/// </summary>
public interface ICloudAccessTokenContext
{
    string CurrentAccessToken { get; }

    /// <summary>The device role that came with the task-scoped token, if any.</summary>
    string? Role { get; }

    IDisposable Begin(string accessToken, string? role = null);
}
