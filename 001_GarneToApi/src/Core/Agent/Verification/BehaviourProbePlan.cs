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
}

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
