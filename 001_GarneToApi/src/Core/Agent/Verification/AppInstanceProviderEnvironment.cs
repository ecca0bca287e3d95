/*
 * Turns a request's own-key provider selection into environment-style variables for an app
 * instance, or into a failure reason code. Resolve checks the selection and key, then finds the
 * provider's section in host configuration. It flattens that section with ':' replaced by '__',
 * drops credential-named entries, and adds the key and fixed gateway switches. Size checks then
 * run on the full set, and AppInstanceEnvironment wraps what passes.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using GarneTo.Api.Contracts;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Resolve sets either a null Environment with a Reason code, or an Environment with no Reason.
/// </summary>
public sealed record AppInstanceEnvironmentResult(
    AppInstanceEnvironment? Environment, string? Reason = null);

public sealed class AppInstanceEnvironment
{
    internal const string HostVariable = "GARNETO_INSTANCE_ENVIRONMENT";
    internal AppInstanceEnvironment(IReadOnlyDictionary<string, string> values) =>
        Values = values.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
    internal IReadOnlyDictionary<string, string> Values { get; }
    public IReadOnlyList<string> Names => Values.Keys.Order(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The identity is a hash of the JSON form of Values, so it covers the API key value too.
    /// </summary>
    internal string Identity => PromotionSnapshot.Hash(
        JsonSerializer.Serialize(Values));
}

/// Translates the resolved per-request provider into ordinary configuration
/// that the app instance's own GarneTo API uses for its provider calls.
/// Only the host's configuration is read, never user/workspace configuration.
public sealed class AppInstanceProviderEnvironment(
    IConfiguration configuration, IByokCredentialAccessor credentials)
    : IAppInstanceProviderEnvironment
{
    private static readonly HashSet<string> CredentialFields =
        new(StringComparer.OrdinalIgnoreCase) { "ApiKey", "Secret", "Password", "Token" };
    public AppInstanceEnvironmentResult Resolve(AgentRequest request)
    {
        var selection = request.ProviderSelection;
        // A missing selection, UseOwnKey not true, or a blank ProviderId fails before any
        // credential lookup.
        if (selection is not { UseOwnKey: true } || string.IsNullOrWhiteSpace(selection.ProviderId))
            return new AppInstanceEnvironmentResult(null, "instanceOwnProviderRequired");
        // A key sent with the request takes precedence over the stored credential.
        var key = selection.ApiKey ?? credentials.Get(selection.ProviderId);
        if (string.IsNullOrWhiteSpace(key))
            return new AppInstanceEnvironmentResult(null, "instanceProviderCredentialUnavailable");
        // A top-level section named by the provider id wins, and only otherwise is the
        // OpenAiCompatible:Providers list searched by its Id field.
        var provider = configuration.GetChildren().FirstOrDefault(item =>
                string.Equals(item.Key, selection.ProviderId, StringComparison.OrdinalIgnoreCase)) ??
            configuration.GetSection("OpenAiCompatible:Providers").GetChildren().FirstOrDefault(item =>
                string.Equals(item["Id"], selection.ProviderId, StringComparison.OrdinalIgnoreCase));
        if (provider is null || string.IsNullOrWhiteSpace(provider["BaseUrl"]))
            return new AppInstanceEnvironmentResult(null, "instanceProviderConfigurationUnavailable");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in provider.AsEnumerable().Where(item => item.Value is not null))
        {
            // Every path segment is checked, so Headers:Token is skipped just like ApiKey.
            var parts = entry.Key.Split(':');
            // ApiKey is supplied through the sole child provider variable below.
            if (parts.Any(CredentialFields.Contains)) continue;
            // For example, OpenAiCompatible:Providers:0:BaseUrl becomes
            // OpenAiCompatible__Providers__0__BaseUrl.
            values[entry.Key.Replace(":", "__", StringComparison.Ordinal)] = entry.Value!;
        }
        values[provider.Path.Replace(":", "__", StringComparison.Ordinal) + "__ApiKey"] = key;
        values["GARNETO_DIRECT_INFERENCE"] = "true";
        values["CloudGateway__Enabled"] = "false";
        values["CloudGateway__ForceManaged"] = "false";
        // These limits apply after the fixed entries are added, so those entries count toward the
        // 128 variables and the 16 KiB UTF-8 JSON size.
        if (values.Count > 128 || values.Any(item => item.Key.Length > 256 || item.Value.Length > 32768 ||
            item.Key.Contains('\0') || item.Value.Contains('\0')) ||
            JsonSerializer.SerializeToUtf8Bytes(values).Length > 16 * 1024)
            return new AppInstanceEnvironmentResult(null, "instanceProviderConfigurationTooLarge");
        return new AppInstanceEnvironmentResult(new AppInstanceEnvironment(values));
    }
}
