/*
 * Token store: Set takes a token and UTC expiry and returns a bool; GetValidToken reads it back.
 */
namespace GarneTo.Api.Infrastructure.LLM.Cloud;

public interface IWorkerCloudAccessTokenStore
{
    DateTimeOffset? ExpiresAtUtc { get; }

    bool Set(string accessToken, DateTimeOffset expiresAtUtc);

    string GetValidToken();

    void Clear();
}
