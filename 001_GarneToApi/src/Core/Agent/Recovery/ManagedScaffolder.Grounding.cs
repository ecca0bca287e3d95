using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Recovery.Templates;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// What the spatial orchestrator has already DECIDED for this turn, handed to
/// <see cref="ManagedScaffolder"/> so a stage's model does not re-decide it.
/// </summary>
public sealed record ScaffoldStageRequest(
    string Objective,
    ScaffoldStage Stage,
    IReadOnlyList<ScaffoldFileSnapshot> ExistingFiles,
    IReadOnlyList<string> CreatedPaths,
    ScaffoldTemplateContext? TemplateContext = null,
    string? EntitySchema = null,
    // True when this turn is a backend-preserving frontend change.
    bool FrontendOnly = false,
    // Which build component this call is scaffolding. General for every other call.
    ScaffoldStageComponent Component = ScaffoldStageComponent.General,
    // The design these components are derived from, and its folders, as resolved by the callers.
    string? DesignDocument = null,
    IReadOnlyList<string>? DocumentFolders = null,
    // The .NET SDKs installed on this machine. Null when the caller does not pass them.
    IReadOnlyList<string>? InstalledDotNetSdks = null)
{
    /// <summary>
    /// Excluded from JSON, so serializing a request leaves the fingerprint out and a deserialized
    /// request has it null. It is an init-only property rather than a constructor parameter, so
    /// records that differ only here still compare unequal under record equality. Callers that need
    /// it must set it with a with-expression or an object initializer after construction, because
    /// no constructor parameter carries it.
    /// </summary>
    [JsonIgnore]
    public string? SourceFingerprint { get; init; }
}

/// <summary>
/// What the template selector decided for a turn that goes through it: which template, which
/// components that template contains, and the structure it declared.
/// </summary>
public sealed record ScaffoldTemplateContext(
    string TemplateId,
    IReadOnlyList<string> ComponentInventory,
    IReadOnlyList<string> DirectoryLayout,
    ScaffoldTemplateScope Scope,
    IReadOnlyList<string> AppliedModules,
    IReadOnlyList<string> DomainEntities,
    IReadOnlyList<string> ExistingPages,
    IReadOnlyList<string> ExistingRoutes,
    string? DataAccess = null,
    string? DevStack = null,
    IReadOnlyList<string>? BuildRules = null);
