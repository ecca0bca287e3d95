/*
 * Describes what an app instance offers for verification: whether a current provider is bound, the
 * reason when it is not, and whether approval is required. It also carries optional runtime
 * candidates, package script entries, a required CLI mode and a required-provider flag, each left
 * out of serialized JSON when null.
 */
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record AppInstanceCapabilities(
    bool CurrentProviderAvailable, string? CurrentProviderId, string? UnavailableReason,
    bool RequiresApproval = true)
{
    /// <summary>
    /// This is derived, so it always tracks CurrentProviderAvailable: true gives "prepared" and
    /// false gives "unavailable".
    /// </summary>
    public string CurrentProviderBindingState => CurrentProviderAvailable ? "prepared" : "unavailable";
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AppRuntimeCandidate>? RuntimeCandidates { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PackageScriptEntry>? PackageScriptEntries { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? RequiredCliMode { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? RequiredCurrentProvider { get; init; }
}
