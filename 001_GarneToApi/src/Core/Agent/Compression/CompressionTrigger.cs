/*
 * Lists the reasons for a compression pass; None is the zero value.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Compression;

public enum CompressionTrigger
{
    None,
    BudgetThreshold,
    IterationCheckpoint,
    PhaseCompletion,
    FollowUpRequest,
    InvestigationComplete
}
