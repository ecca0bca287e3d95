/*
 * Describes one agent request as it arrives over JSON, along with the provider, role-model and
 * instruction settings nested inside it. Properties marked JsonIgnore are neither read from nor
 * written to JSON, so they hold only what code assigns after the object exists, such as the
 * classified intent, carried failing-test details and project memory. Collection properties start
 * as empty arrays or dictionaries, so a field missing from the JSON reads as empty rather than
 * null. The workspace snapshot, input artifacts, metadata and request-identity properties are
 * init-only and cannot be reassigned once the object is built.
 */
using GarneTo.Api.Contracts.Models;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts;

public sealed class AgentRequest
{
    public string Input { get; set; } = string.Empty;

    public string OriginalInput { get; set; } = string.Empty;

    /// <summary>
    /// JsonIgnore applies in both directions, so the regression evidence and the answer and key
    /// beside it can never come from the client's JSON; they stay null until code sets them on the
    /// object.
    /// </summary>
    [JsonIgnore]
    public ProofStep? RegressionEvidence { get; set; }

    [JsonIgnore]
    public string? RegressionEvidenceAnswer { get; set; }

    [JsonIgnore]
    public string? RegressionEvidenceRequestKey { get; set; }

    /// <summary>
    /// WhenWritingDefault still lets a client send this flag, but on serialization the property is
    /// left out while it is false and written only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SuppressUserMessage { get; set; }

    /// <summary>
    /// Defaults to an empty array, so code can enumerate it without a null check when the client
    /// omits the field; an explicit JSON null would still set it to null.
    /// </summary>
    public IReadOnlyList<string> DesignDocuments { get; set; } = Array.Empty<string>();

    public IReadOnlyList<AgentImageAttachment> Images { get; set; } = Array.Empty<AgentImageAttachment>();

    public string? SessionId { get; set; }

    public bool Stream { get; set; }

    public bool UseLocal { get; set; }

    public AgentProviderSelection? ProviderSelection { get; set; }

    public AgentModelSettings? ModelSettings { get; set; }

    public string? TemplateId { get; set; }

    public string? AppDepth { get; set; }

    public Core.Agent.Models.TaskType? TaskType { get; set; }

    public string? TargetPath { get; set; }

    /// <summary>The solution, project and build profile the client chose for a build.</summary>
    public string? SelectedSolution { get; set; }

    public string? SelectedProject { get; set; }

    public string? SelectedBuildProfile { get; set; }

    public ArtifactDestinationPolicy? ArtifactDestination { get; set; }

    public string? WorkItemId { get; set; }

    public AgentRequestContext Context { get; set; } = new();

    public IReadOnlyList<CodeContextSection> RelevantSections { get; set; } = Array.Empty<CodeContextSection>();

    public IReadOnlyList<PlanStep> Steps { get; set; } = Array.Empty<PlanStep>();

    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; set; } = Array.Empty<WorkspaceDiagnostic>();

    public AgentContinuationContext? Continuation { get; set; }

    public AutonomousExecutionRequest? Autonomy { get; set; }

    public AgentSafetyApproval? SafetyApproval { get; set; }

    public ExecutionPolicyMode? ExecutionMode { get; set; }

    public string? Mode { get; set; }

    public string? ExperienceMode { get; set; }

    public string? OwnerTaskId { get; set; }

    public IReadOnlyList<AgentConversationMessage> ConversationMessages { get; set; } = Array.Empty<AgentConversationMessage>();

    public string? ContinuationEvidence { get; set; }

    public bool ResumedFromPause { get; set; }

    public AgentExecutionHints? Hints { get; set; }

    /// <summary>
    /// Not bound from JSON, so a client cannot pre-set the intent; it starts null and is filled
    /// only by code that already holds the request.
    /// </summary>
    [JsonIgnore]
    public Core.Agent.Models.CanonicalIntentSummary? PreClassifiedIntent { get; set; }

    [JsonIgnore]
    public string? ResolvedOperation { get; set; }

    [JsonIgnore]
    public string? CarriedFailingTestPath { get; set; }

    [JsonIgnore]
    public string? CarriedFailingTestWhy { get; set; }

    [JsonIgnore]
    public string? CarriedFailingTestOutput { get; set; }

    /// <summary>
    /// Unlike the carried failing-test path, reason and output above, the root-cause sites have no
    /// JsonIgnore and are read from and written to JSON.
    /// </summary>
    public IReadOnlyList<string> CarriedRootCauseSites { get; set; } = Array.Empty<string>();

    [JsonIgnore]
    public string? ConversationSoFar { get; set; }

    [JsonIgnore]
    public string? ProjectMemory { get; set; }

    [JsonIgnore]
    public IReadOnlyList<string> ProjectMemoryTitles { get; set; } = Array.Empty<string>();

    /// <summary>Attached-image replays whose retention window has passed (the run confines them).</summary>
    public AgentReuseExpiry? ReuseExpiry { get; set; }

    public bool ClientClockSkewKnown { get; set; }

    /// <summary>
    /// The client sent the workspace's current content with the request (see WorkspaceSnapshot and
    /// InputArtifacts), so work that must be bound to what was launched can be.
    /// </summary>
    public bool PreloadedWorkspaceContent { get; init; }

    /// <summary>
    /// Init-only like the properties below it, so the snapshot and artifacts given when the request
    /// is built or deserialized cannot be swapped for others later.
    /// </summary>
    public AgentWorkspaceSnapshot? WorkspaceSnapshot { get; init; }

    public IReadOnlyList<AgentInputArtifact> InputArtifacts { get; init; } = Array.Empty<AgentInputArtifact>();

    /// <summary>Free-form string entries (taskId, userOptIn, ...); a missing key has no entry.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The key a replay of this request's command is known by.</summary>
    public string? ReplayCommandKey { get; init; }

    public string? RequestClass { get; init; }

    public string? Provenance { get; init; }

    public string? Actor { get; init; }

    public string? ClientRequestId { get; init; }
}

/// <summary>
/// How the workspace content sent with a request was captured: the method ("prepared_content" for
/// content the client read itself), whether a capture limit cut it short, a diagnostic when capture
/// went wrong, and the largest file it would read.
/// </summary>
public sealed record AgentWorkspaceSnapshot(string Method, bool CaptureLimitReached = false, string? Diagnostic = null, long MaxFileBytes = 512 * 1024);

/// <summary>One file sent with a request, under its role ("prepared_current_content": the file as it is now).</summary>
public sealed record AgentInputArtifact(string Role, string SafePath, string Content);

public sealed class AgentReuseExpiry
{
    public IReadOnlyList<string> ExpiredReplayDigests { get; set; } = Array.Empty<string>();
}

public sealed class AgentConversationMessage
{
    public string Role { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;
}

public sealed class AgentProviderSelection
{
    public bool UseOwnKey { get; set; }

    /// <summary>
    /// When the JSON leaves out the provider id, the selection falls back to "deepseek"; ModelId
    /// and ApiKey stay null unless sent.
    /// </summary>
    public string ProviderId { get; set; } = "deepseek";

    public string? ModelId { get; set; }

    public string? ApiKey { get; set; }
}

public sealed class AgentModelSettings
{
    public int Version { get; set; } = 1;

    public List<AgentProviderConnection> Connections { get; set; } = new();

    public bool UseRoleModels { get; set; }

    public AgentRoleModel Default { get; set; } = new();

    /// <summary>
    /// The dictionary created here compares role names ignoring case, so "Planner" and "planner"
    /// name the same entry.
    /// </summary>
    public Dictionary<string, AgentRoleModel> Roles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public AgentInstructions Instructions { get; set; } = new();

    /// <summary>
    /// Both this map and the header-value map below are excluded from JSON, so the settings a
    /// client sends never fill them; they are set in code, and their comparer makes key lookups
    /// ignore case.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> ConnectionApiKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public Dictionary<string, string> ConnectionHeaderValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class AgentProviderConnection
{
    public string Id { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string? BaseUrl { get; set; }

    public List<AgentCustomHeader> CustomHeaders { get; set; } = new();
}

public sealed class AgentCustomHeader
{
    public string Name { get; set; } = string.Empty;

    public string ValueSecretRef { get; set; } = string.Empty;
}

/// <summary>
/// Every setting here is nullable, so null marks one the role leaves unset rather than a zero
/// temperature or token limit.
/// </summary>
public sealed class AgentRoleModel
{
    public string? ConnectionId { get; set; }

    public string? ModelId { get; set; }

    public AgentCustomModelInfo? CustomModel { get; set; }

    public string? ReasoningEffort { get; set; }

    public int? MaxOutputTokens { get; set; }

    public double? Temperature { get; set; }

    public string? RoleInstructions { get; set; }
}

/// <summary>
/// ContextWindow and MaxOutputTokens default to 0 and the two capability flags to false when
/// omitted, while both prices stay null when not given.
/// </summary>
public sealed class AgentCustomModelInfo
{
    public int ContextWindow { get; set; }

    public int MaxOutputTokens { get; set; }

    public bool SupportsImages { get; set; }

    public bool SupportsReasoning { get; set; }

    public decimal? InputPricePerMillion { get; set; }

    public decimal? OutputPricePerMillion { get; set; }
}

public sealed class AgentInstructions
{
    public string? Global { get; set; }

    public List<AgentGlobalRule> GlobalRules { get; set; } = new();

    public List<string> EnabledRulePaths { get; set; } = new();

    public List<string> EnabledExternalRuleFiles { get; set; } = new();

    public string? ResponseLanguage { get; set; }
}

public sealed class AgentGlobalRule
{
    public string Name { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Each flag is a nullable bool with three states: true, false, or null when the JSON did not set
/// it.
/// </summary>
public sealed class AgentExecutionHints
{
    public bool? AllowDirectWrite { get; set; }

    public bool? AllowTerminalExecution { get; set; }

    public string? ExecutionProfileHint { get; set; }
}
