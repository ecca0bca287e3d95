namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Configuration for the opt-in Failure Replay capture path. Capture is disabled
/// unless <see cref="Enabled"/> is set.
/// </summary>
public sealed class FailureReplayOptions
{
    /// <summary>
    /// Configuration section name these options bind from.
    /// </summary>
    public const string SectionName = "FailureReplay";

    /// <summary>
    /// Off by default, so no bundles are captured unless configuration turns this on.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public bool CaptureOnFailure { get; set; } = true;
    public bool CaptureOnInterestingRun { get; set; } = true;
    /// <summary>
    /// Caps bundles kept in total; MaxBundlesPerSession caps them within one session.
    /// </summary>
    public int MaxBundles { get; set; } = 500;
    public int MaxBundlesPerSession { get; set; } = 100;
    public int MaxPromptLength { get; set; } = 8000;
    public bool CaptureSnapshot { get; set; } = true;
    public int MaxSnapshotFiles { get; set; } = 20;
    public int MaxSnapshotFileBytes { get; set; } = 200_000;
}
