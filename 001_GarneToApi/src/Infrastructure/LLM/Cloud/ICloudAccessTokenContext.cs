namespace GarneTo.Api.Infrastructure.LLM.Cloud;

/// <summary>
/// The returned IDisposable ends the token scope that Begin started.
/// </summary>
public interface ICloudAccessTokenContext
{
    string CurrentAccessToken { get; }

    IDisposable Begin(string accessToken);
}
