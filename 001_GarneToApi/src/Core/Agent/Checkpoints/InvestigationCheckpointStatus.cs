namespace GarneTo.Api.Core.Agent.Checkpoints;

/// <summary>
/// Outcome of an investigation checkpoint: recoverable failures can resume, terminal ones cannot.
/// </summary>
public enum InvestigationCheckpointStatus
{
    Completed,
    PartialResumeAvailable,
    FailedRecoverable,
    FailedTerminal,

    /// <summary>Resumable by starting a fresh continuation rather than the saved pass.</summary>
    FreshContinuationNeeded
}
