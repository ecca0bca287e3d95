/*
 * Turns a run's local flag, an optional own-key request and the ambient credential accessor into
 * one LlmProviderSelection for the factory's Create(selection) to resolve.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public static class LlmProviderSelectionResolver
{
    public static LlmProviderSelection Resolve(
        bool useLocal,
        LlmExecutionProfile profile,
        Contracts.AgentProviderSelection? requested = null,
        IByokCredentialAccessor? ambient = null,
        string? preferredModel = null)
    {
        // Local wins, then an own-key request's id, then the ambient id, then deepseek; e.g.
        // UseOwnKey false with ambient gemini gives gemini.
        var provider = useLocal
            ? "local"
            : FirstNonBlank(requested?.UseOwnKey == true ? requested.ProviderId : null, ambient?.CurrentProviderId, "deepseek");
        // A key is carried only on a remote own-key request.
        var key = !useLocal && requested?.UseOwnKey == true ? requested.ApiKey : null;
        return new LlmProviderSelection(provider, profile, preferredModel, useLocal, key);
    }

    /// <summary>
    /// The deepseek literal always matches, so First never throws there.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.First(value => !string.IsNullOrWhiteSpace(value))!.Trim();
}
