/*
 * Splits a change plan into patch batches; execution options are optional.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public interface IChangePlanBatcher
{
    IReadOnlyList<PatchBatch> CreateBatches(
        ChangePlan plan,
        PatchBatchExecutionOptions? options = null);
}
