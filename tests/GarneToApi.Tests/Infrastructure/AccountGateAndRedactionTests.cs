/*
 * Tests the worker account gate, the provider wrapper that consults it, and log redaction. Gate
 * builds a gate whose token store optionally holds a token valid for an hour and whose authority
 * is a loopback server; the gateway base URL points at port 9 on loopback, and RequireAccount can
 * be switched. Session returns the authority's session JSON with a given status and an expiry one
 * hour ahead. The gate tests check that an answer is cached, what the refusal text says, and that
 * no request goes out without a token; the redaction tests check masking, truncation and stable
 * hashes, including in the file logger's output.
 */
using Xunit;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Infrastructure.Logging;
using GarneTo.Api.Infrastructure.Observability;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarneToApi.Tests.Infrastructure;

public sealed class AccountGateAndRedactionTests
{
    private static WorkerAccountGate Gate(LoopbackServer server, string? token, bool requireAccount = true)
    {
        var tokens = new InMemoryWorkerCloudAccessTokenStore(TimeProvider.System);
        // A null token leaves the store empty, which exercises the signed-out path.
        if (token is not null)
        {
            tokens.Set(token, DateTimeOffset.UtcNow.AddHours(1));
        }

        return new WorkerAccountGate(
            tokens,
            new CloudAccessTokenContext(),
            new PlainHttpClientFactory(),
            new FixedMonitor<CloudGatewayOptions>(new CloudGatewayOptions { BaseUrl = "http://127.0.0.1:9", AuthorityBaseUrl = server.BaseUrl }),
            Options.Create(new WorkerAccessOptions { RequireAccount = requireAccount }),
            TimeProvider.System);
    }

    private static string Session(string status)
        => $$$"""{"status":"{{{status}}}","session":{"expiresUnixSeconds":"{{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}"}}""";

    [Fact]
    public async Task Gate_allows_an_active_session_once_checked_and_caches_the_answer()
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Json(Session("Active")));
        var gate = Gate(server, "good-token");

        Assert.Null(await gate.RefusalAsync(CancellationToken.None));
        // Checking twice while the server sees one request shows that the first answer is cached.
        Assert.Null(await gate.RefusalAsync(CancellationToken.None));

        var seen = Assert.Single(server.Requests);
        Assert.Equal("/account/session", seen.PathAndQuery);
        Assert.Equal("Bearer good-token", seen.Headers["Authorization"]);
    }

    [Fact]
    public async Task Gate_refuses_without_a_token_a_rejected_token_or_an_inactive_account()
    {
        // This server answers every request with 401, so any token sent to it is rejected.
        using var rejecting = new LoopbackServer(_ => LoopbackServer.Json("{}", 401));
        using var suspended = new LoopbackServer(_ => LoopbackServer.Json(Session("Suspended")));

        Assert.Contains("Sign in", await Gate(rejecting, null).RefusalAsync(CancellationToken.None));
        // Without a token the gate refuses before contacting the authority, so the server records
        // nothing.
        Assert.Empty(rejecting.Requests);
        Assert.Contains("Sign in", await Gate(rejecting, "stale").RefusalAsync(CancellationToken.None));
        Assert.Contains("Sign in", await Gate(suspended, "t").RefusalAsync(CancellationToken.None));
        // With RequireAccount off, a missing token is no reason to refuse.
        Assert.Null(await Gate(rejecting, null, requireAccount: false).RefusalAsync(CancellationToken.None));
    }

    /// <summary>
    /// Throws if reached, so a passing test proves the gate stopped the call before it reached the
    /// model.
    /// </summary>
    private sealed class NeverCalled : ILLMProvider
    {
        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("the provider was reached");

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("the provider was reached");
    }

    [Fact]
    public async Task Gated_provider_stops_a_refused_call_before_the_model_as_account_required()
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Json("{}", 401));
        var provider = new AccountGatedLlmProvider(new NeverCalled(), Gate(server, null));

        // A refusal surfaces as InvalidOperationException, tagged with its failure type in
        // Data["FailureType"].
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteAsync(new LlmExecutionRequest()));

        Assert.Equal(ProviderFailureClassification.AccountRequired, error.Data["FailureType"]);
        Assert.Contains("Sign in", ProviderFailureClassification.UserReason(error));
    }

    [Fact]
    public void Redaction_masks_credentials_and_sensitive_metadata_and_truncates()
    {
        var redaction = new LogRedactionService();

        // Three credential forms in one string: an api_key assignment, a bearer Authorization
        // header and a password field.
        var text = redaction.Redact("call with api_key=sk-live-123456 and Authorization: Bearer eyJabc.def then password: hunter22!");
        var metadata = redaction.RedactMetadata(new Dictionary<string, string> { ["authorization"] = "Basic abc", ["model"] = "m" });

        Assert.DoesNotContain("sk-live-123456", text);
        Assert.DoesNotContain("eyJabc.def", text);
        Assert.DoesNotContain("hunter22", text);
        Assert.Contains("api_key=[REDACTED]", text);
        Assert.Equal(("[REDACTED]", "m"), (metadata["authorization"], metadata["model"]));
        // 50 characters cut to 10 become the 10 kept characters followed by the "...(truncated)"
        // marker.
        Assert.Equal(10 + "...(truncated)".Length, redaction.Redact(new string('x', 50), 10).Length);
        Assert.Equal(redaction.Hash("same"), redaction.Hash("same"));
        Assert.NotEqual(redaction.Fingerprint("one"), redaction.Fingerprint("two"));
    }

    [Fact]
    public void Backend_log_file_holds_the_redacted_message()
    {
        // A fresh directory per run keeps runs apart; it is deleted with its contents at the end.
        var path = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():n}", "BackendLog.txt");
        // The using block disposes the provider before the file is read back.
        using (var provider = new BackendFileLoggerProvider(path))
        {
            provider.CreateLogger("Test").LogWarning("DeepSeek key token=abcdef123456 rejected");
        }

        var written = File.ReadAllText(path);
        Assert.Contains("DeepSeek key token=[REDACTED] rejected", written);
        Assert.DoesNotContain("abcdef123456", written);
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }
}
