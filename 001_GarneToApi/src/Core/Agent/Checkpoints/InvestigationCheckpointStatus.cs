namespace GarneTo.Api.Core.Agent.Checkpoints;

/// <summary>
/// Outcome of an investigation checkpoint: recoverable failures can resume, terminal ones cannot.
/// </summary>
public enum InvestigationCheckpointStatus
{
    Completed,
    PartialResumeAvailable,
    FailedRecoverable,
    FailedTerminal
}
