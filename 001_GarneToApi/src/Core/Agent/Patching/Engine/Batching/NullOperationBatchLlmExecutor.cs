/*
 * Executor that answers every batch request with an already completed, failed result tagged
 * PatchPreviewFailed, and never reads the request or the cancellation token.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

internal sealed class NullOperationBatchLlmExecutor : IOperationBatchLlmExecutor
{
    /// <summary>
    /// Single shared instance; the private constructor keeps callers from creating others.
    /// </summary>
    public static readonly NullOperationBatchLlmExecutor Instance = new();

    private NullOperationBatchLlmExecutor()
    {
    }

    public Task<OperationBatchLlmExecutionResult> ExecuteAsync(OperationBatchLlmExecutionRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new OperationBatchLlmExecutionResult
        {
            Success = false,
            FailureType = AgentFailureType.PatchPreviewFailed,
            FailureMessage = "LLM batch execution is not configured for RequiresLlm operations."
        });
    }
}
