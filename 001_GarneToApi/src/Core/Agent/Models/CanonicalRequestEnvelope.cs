using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Dependencies;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// One resolved request the back-end carries from the front door to the response. The
/// producers fill pieces of it — the model proposes an intent, resolution settles the
/// scope and task type — and the final consumer reads those settled results.
/// </summary>
public sealed class CanonicalRequestEnvelope
{
    /// <summary>The request this summary describes. A new request gets a fresh id.</summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The conversation the request belongs to.</summary>
    public string? SessionId { get; set; }

    /// <summary>How the request was wrapped for transport.</summary>
    public string Mode { get; set; } = AgentMode.Execute.ToString();

    /// <summary>The request text as the user sent it, kept so the record shows exactly what was asked.</summary>
    public string UserInput { get; set; } = string.Empty;

    /// <summary>The intent the request proposed.</summary>
    public CanonicalIntentSummary Intent { get; set; } = new();

    /// <summary>The breadth the request covers: which files it reaches.</summary>
    public CanonicalScopeSummary Scope { get; set; } = new();

    /// <summary>The predicted shape of the response.</summary>
    public CanonicalOutputSummary Output { get; set; } = new();

    /// <summary>How execution was authorised and how the response was built.</summary>
    public CanonicalExecutionSummary Execution { get; set; } = new();

    /// <summary>What the open editor reported about the working code.</summary>
    public CanonicalUiContextSummary UiContext { get; set; } = new();

    /// <summary>The intent as first parsed from the request.</summary>
    public AgentIntent? ParsedIntent { get; set; }

    /// <summary>The settled request-level intent: the model's interpretation with scope resolution.</summary>
    public AgentIntent? ResolvedIntent { get; set; }

    /// <summary>The scope decision that makes the request executable.</summary>
    public AgentScopeDecision? ResolvedScopeDecision { get; set; }

    /// <summary>The confirmed task type, once resolution has settled it.</summary>
    public TaskType? ResolvedTaskType { get; set; }
}

/// <summary>
/// One intent the resolver recognised, together with its confidence and the work it proposes.
/// </summary>
public sealed class CanonicalIntentSummary
{
    /// <summary>The request's dominant intent.</summary>
    public string Kind { get; set; } = nameof(RequestKind.GenerateStandaloneArtifact);

    /// <summary>How confident the resolver is in this intent.</summary>
    public double Confidence { get; set; } = 0.5;

    /// <summary>The change the intent names, when there is one.</summary>
    public string Operation { get; set; } = "none";

    /// <summary>
    /// Absent when the request needs no direct answer; when set, its blocks carry the reply the
    /// request summary gives without further work.
    /// </summary>
    public CanonicalIntentDirectAnswer? DirectAnswer { get; set; }

    /// <summary>
    /// <c>TaskType</c> the front-door model assigned. Null when no front-door decision was reached.
    /// </summary>
    public TaskType? ModelTaskType { get; set; }

    /// <summary>
    /// Whether and how this request needs the internet or an external service, as the model
    /// judged it.
    /// </summary>
    public ExternalCapabilityNeed ExternalCapability { get; set; }

    /// <summary>
    /// Whether the model judged this request as asking for a file to change. Null when no
    /// model decision ran.
    /// </summary>
    public bool? ModelMayChangeFiles { get; set; }

    /// <summary>
    /// Whether the request asks the model to resolve git conflicts in the project.
    /// </summary>
    public bool? ModelGitConflictResolution { get; set; }

    /// <summary>
    /// The named package a dependency request refers to, when the model could name one.
    /// </summary>
    public string? DependencyPackage { get; set; }

    /// <summary>Whether the model knows a package is to be added, updated, or removed.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DependencyOperationKind? ModelDependencyOperation { get; set; }

    /// <summary>A requested non-latest version or range, if the model saw one.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ModelDependencyVersion { get; set; }

    /// <summary>
    /// What kind of investigation an investigation request is, as the model judged it.
    /// </summary>
    public string? ModelInvestigationIntent { get; set; }

    /// <summary>
    /// Whether an application request needs only the artifact the prompt names
    /// (<c>single_file</c>) or the build's full file set (<c>full_project</c>).
    /// </summary>
    public string? ModelImplementationScale { get; set; }

    /// <summary>
    /// Whether a build request wants its result seen running rather than trusted on the
    /// build's own report. Null when the model said nothing.
    /// </summary>
    public bool? ModelVerifyByRunningApp { get; set; }

    /// <summary>
    /// Whether a fix request stated a defect to repair but said nothing about verification
    /// or preservation. Null says the model could not judge.
    /// </summary>
    public bool? ModelFixWithoutFailingTest { get; set; }

    /// <summary>
    /// How deep a request asks the application or feature to go — <c>minimal</c>,
    /// <c>production</c>, or <c>advanced</c>; null when unjudged.
    /// </summary>
    public string? ModelAppDepth { get; set; }

    /// <summary>
    /// Whether the request itself says what the app or feature is for. Null when unjudged.
    /// </summary>
    public bool? ModelAppPurposeStated { get; set; }

    /// <summary>
    /// Whether the request enumerates the app or feature's surface. Null when no list was given.
    /// </summary>
    public bool? ModelAppFeaturesStated { get; set; }

    /// <summary>
    /// Whether the request names a technology or platform.
    /// </summary>
    public bool? ModelAppStackStated { get; set; }

    /// <summary>
    /// Whether a project request asks only for a build rather than a change. Null when the model
    /// made no judgement.
    /// </summary>
    public bool? ModelProjectBuildOnly { get; set; }

    /// <summary>
    /// What an investigation is pointed at, as the model named it.
    /// </summary>
    public ReviewTarget ModelReviewTarget { get; set; }

    /// <summary>
    /// What test automation the request asks for, as the model judged it. Being a non-nullable
    /// enum, it takes the type's default value when never set.
    /// </summary>
    public TestAutomationScope ModelTestAutomation { get; set; }

    /// <summary>
    /// Whether the requested change alters observable behaviour rather than only structure. Null
    /// when unjudged.
    /// </summary>
    public bool? ModelChangesBehaviour { get; set; }

    /// <summary>
    /// Whether answering needs code to be run rather than read. Null when unjudged.
    /// </summary>
    public bool? ModelAnswerNeedsExecution { get; set; }

    /// <summary>
    /// What kind of feature is being written; null when the model said nothing about it.
    /// </summary>
    public string? ModelBehaviourSurface { get; set; }

    /// <summary>
    /// Whether the model read the request as reporting something that used to work and now fails.
    /// Null when unjudged.
    /// </summary>
    public bool? ModelRegression { get; set; }

    /// <summary>
    /// The first line of the reply as the model proposed it; null when it proposed none.
    /// </summary>
    public string? ModelOpeningLine { get; set; }

    /// <summary>
    /// A title for the conversation, as the model proposed it; null when none was given.
    /// </summary>
    public string? ModelConversationTitle { get; set; }

    /// <summary>
    /// Whether an artifact request calls for a file or a message only, as read by the
    /// front-door model.
    /// </summary>
    public string? ModelOutputDelivery { get; set; }

    /// <summary>
    /// The name of a workspace document the request uses as context, as the front-door
    /// model found it. Null when the model found none.
    /// </summary>
    public string? ModelWorkspaceDocumentFileName { get; set; }

    /// <summary>
    /// That document's full path inside the workspace. Null when unmatched.
    /// </summary>
    public string? ModelWorkspaceDocumentPath { get; set; }

    /// <summary>
    /// The named document's relation to the request, <c>subject</c> or <c>target</c>;
    /// null when unstated.
    /// </summary>
    public string? ModelWorkspaceDocumentOperation { get; set; }

    /// <summary>
    /// The request restated as one self-contained sentence.
    /// </summary>
    public string? ModelResolvedRequest { get; set; }

    /// <summary>
    /// Whether the request asks for text for the person to read rather than files the
    /// project will execute.
    /// </summary>
    public bool? ModelReviewDocument { get; set; }

    /// <summary>
    /// Whether the request continues the prior unit of work, and how. Null for none.
    /// </summary>
    public string? ModelContinuationMode { get; set; }

    /// <summary>
    /// What kind of change the request makes to the build's existing files, as the model
    /// judged it, or null when it said nothing.
    /// </summary>
    public string? ModelChangeOperation { get; set; }

    /// <summary>
    /// Whether a file this request changes is one other code already links to. Null when
    /// this was not determined.
    /// </summary>
    public bool? ModelEndpointChanged { get; set; }

    /// <summary>
    /// Cumulative totals across every model call the request summary represents. Kept non-serialised.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ModelTotalTokens { get; set; }

    /// <summary>
    /// Prompt-side share of the total above. Like the other token and timing counters, it is kept
    /// out of JSON so it never reaches a serialised envelope.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ModelPromptTokens { get; set; }

    /// <summary>
    /// Completion-side share of the total, so prompt plus completion tokens normally make up
    /// ModelTotalTokens.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ModelCompletionTokens { get; set; }

    /// <summary>
    /// Wall-clock time summed over the same model calls, in milliseconds; long, so long-running
    /// totals do not overflow.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long ModelExecutionTimeMs { get; set; }
}

/// <summary>
/// One direct-answer block set: its mode, title and blocks.
/// </summary>
public sealed class CanonicalIntentDirectAnswer
{
    /// <summary>
    /// Defaults to the direct_answer mode, so a block set built without naming a mode still reads
    /// as a direct answer.
    /// </summary>
    public string Mode { get; set; } = "direct_answer";
    public string? Title { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<CanonicalResponseBlock> Blocks { get; set; } = Array.Empty<CanonicalResponseBlock>();
}

/// <summary>
/// The limit a request was worked within: the files it could read and the files it changes.
/// </summary>
public sealed class CanonicalScopeSummary
{
    /// <summary>
    /// Who produced this scope. It defaults to the resolver, so a summary nobody overrode still
    /// names a source.
    /// </summary>
    public string Source { get; set; } = "resolver";

    /// <summary>The file the request changes, relative to the workspace root.</summary>
    public string? ActiveFile { get; set; }

    /// <summary>The symbol the request names, when it names one.</summary>
    public string? SelectedSymbol { get; set; }

    /// <summary>
    /// Files resolution found for the request, relative to the workspace root.
    /// </summary>
    public IReadOnlyList<string> ResolvedFiles { get; set; } = Array.Empty<string>();

    /// <summary>Every file the request might read, relative to the workspace root.</summary>
    public IReadOnlyList<string> ReadableFiles { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Every file the request might change.
    /// </summary>
    public IReadOnlyList<string> WritableFiles { get; set; } = Array.Empty<string>();

    /// <summary>The workspace's dependency graph, narrowed to what the request reaches.</summary>
    public DependencyImpactSet? DependencyImpact { get; set; }

    /// <summary>
    /// Structural problems — a missing file, a cycle — carried as data rather than thrown.
    /// </summary>
    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; set; } = Array.Empty<WorkspaceDiagnostic>();
}

/// <summary>
/// What the response is expected to produce and where it goes. Purpose defaults to none, and
/// TargetPath stays null while no artifact is named.
/// </summary>
public sealed class CanonicalOutputSummary
{
    public string Purpose { get; set; } = "none";
    public string? TargetPath { get; set; }

    /// <summary>
    /// True when the request named an artifact (<see cref="TargetPath"/>) but did not mark
    /// that artifact as something to change.
    /// </summary>
    public bool ArtifactOnly { get; set; }
}
