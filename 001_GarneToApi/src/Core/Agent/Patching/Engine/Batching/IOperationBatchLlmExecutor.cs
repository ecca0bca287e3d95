/*
 * Two batching contracts: running a batch of operations through an LLM, and judging whether a set
 * of edits carries out a plan step.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Exceptions;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public interface IOperationBatchLlmExecutor
{
    Task<OperationBatchLlmExecutionResult> ExecuteAsync(
        OperationBatchLlmExecutionRequest request,
        CancellationToken cancellationToken);
}

public interface IEditCoverageJudge
{
    /// <summary>
    /// The result is a nullable bool, so callers must handle true, false and null.
    /// </summary>
    Task<bool?> CarriesOutAsync(
        ChangePlanOperation step,
        IReadOnlyList<ModifyEdit> edits,
        CancellationToken cancellationToken);
}
