namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>How a finished change was actually shown to work, or an honest reason it could not be.</summary>
/// <param name="Claim">The observable behaviour the probe is driven against.</param>
/// <param name="Runtime">The runtime the files are probed under.</param>
/// <param name="EntryFile">Where that runtime starts looking.</param>
/// <param name="Files">The files the probe runs.</param>
/// <param name="CannotProbeBecause">
/// Set only when no honest probe can be written — the change has nothing observable from outside, or only its
/// diff exists.
/// </param>
public sealed record BehaviourProbePlan(
    string? Claim,
    string? Runtime,
    string? EntryFile,
    IReadOnlyList<BehaviourProbeFile> Files,
    string? CannotProbeBecause = null)
{
    public BehaviourProbeServer? Server { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> SmokeRoutes { get; init; } = Array.Empty<string>();
    public RegressionRange? RegressionRange { get; init; }
    public bool HoldsMeansBugReproduces { get; init; }

    /// <summary>The workspace content the probe was run against; null when none was prepared.</summary>
    public ProbeWorkspaceSnapshot? Workspace { get; init; }

    /// <summary>Files under the workspace left out of that content; any makes it incomplete.</summary>
    public int IgnoredDescendants { get; init; }

    /// <summary>The launch content the probe script was bound to; empty when it was not bound.</summary>
    public BehaviourProbeFile Script { get; init; } = new(string.Empty, string.Empty);

    /// <summary>The project's declared test suite, and the one its regression tests run in.</summary>
    public GarneTo.Api.Core.Agent.TestGeneration.DeclaredTestSuite? TestSuite { get; init; }

    public GarneTo.Api.Core.Agent.TestGeneration.DeclaredTestSuite? RegressionSuite { get; init; }

    /// <summary>The operation the probe exercises; an empty method identity when none was named.</summary>
    public ProbeCanonicalOperation CanonicalOperation { get; init; } = new(string.Empty, 0, 0, 0);
}

/// <summary>
/// Workspace content prepared for a probe: its root on disk, how it was captured ("prepared_content"),
/// and each file's content by workspace-relative path.
/// </summary>
public sealed record ProbeWorkspaceSnapshot(string Root, string Method,
    System.Collections.Immutable.ImmutableDictionary<string, string> Files) : IProbeExecutionWorkspace
{
    public IReadOnlyList<string> SourceFiles => Files.Keys.Order(StringComparer.Ordinal).ToArray();
}

/// <summary>The method a probe targets, the document it sits in, and which of its operation spans.</summary>
public sealed record ProbeCanonicalOperation(string TargetMethodIdentity, int OperationDocumentIdentity,
    int OperationSpanIndex, int OperationSpanCount);

/// <summary>
/// Either revision may be null, so a range can be open at one end.
/// </summary>
public sealed record RegressionRange(
    string? GoodRevision,
    string? BadRevision);

public sealed record BehaviourProbeServer(
    string Runtime,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    string ReadySignal);

public sealed record BehaviourProbeInput(
    string Kind,
    string Objective,
    string Reading,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Left out of the JSON when null, so a missing value and a value never set look the same to a
    /// reader.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public AppInstanceCapabilities? InstanceCapabilities { get; init; }

    /// <summary>
    /// Starts empty rather than null when not supplied.
    /// </summary>
    public IReadOnlyList<ProbeSourceReference> SourceEvidence { get; init; } =
        Array.Empty<ProbeSourceReference>();

    /// <summary>
    /// Never serialized, so the baseline copy stays in memory and is absent from any JSON form of
    /// the input.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public WorkspaceScratchCopy? Baseline { get; init; }
}
