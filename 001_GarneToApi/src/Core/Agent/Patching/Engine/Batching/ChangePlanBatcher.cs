/*
 * Splits a change plan into numbered patch batches. Operations with a blank target path are
 * dropped, and the rest are sorted by feature order, then step order. They are grouped by feature
 * id and target path, and each group is cut into chunks. A full-file rewrite or a selection-scoped
 * range replacement always gets a batch of its own. Other operations gather in a chunk until it is
 * full or the next operation has a different risk level or scope key. A final pass numbers the
 * batches once every group has been processed, so index and total are consistent across the whole
 * plan.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;


namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;


public sealed class ChangePlanBatcher : IChangePlanBatcher
{
    public IReadOnlyList<PatchBatch> CreateBatches(ChangePlan plan, PatchBatchExecutionOptions? options = null)
    {
        options ??= new PatchBatchExecutionOptions();
        // A zero or negative MaxOperationsPerBatch is clamped to 1, so each chunk can hold at
        // least one operation and the loop always makes progress.
        int maxOperationsPerBatch = Math.Max(1, options.MaxOperationsPerBatch);
        // A plan whose Operations is null yields an empty batch list instead of failing in the
        // query below.
        IReadOnlyList<ChangePlanOperation> operations = plan.Operations ?? Array.Empty<ChangePlanOperation>();

        List<PatchBatch> batches = new();

        // Sorting comes before grouping because GroupBy keeps the order in which keys are first
        // seen and the order of elements within each group, so batches follow feature order and
        // then step order. With the comparer, paths differing only in case share a group within
        // one feature, while feature ids must match exactly.
        foreach (IGrouping<(string FeatureId, string TargetPath), ChangePlanOperation> fileGroup in operations
                     .Where(operation => !string.IsNullOrWhiteSpace(operation.TargetPath))
                     .OrderBy(operation => operation.FeatureOrder)
                     .ThenBy(operation => operation.StepOrder)
                     .GroupBy(
                         operation => (operation.FeatureId, operation.TargetPath),
                         TupleComparer.Instance))
        {
            // Chunk state shared with the local FlushChunk: the operations gathered so far, plus
            // the risk level and scope key fixed by the chunk's first operation.
            List<ChangePlanOperation> pendingChunk = new(maxOperationsPerBatch);
            ChangeRiskLevel? chunkRisk = null;
            string? chunkScopeKey = null;

            // Emits the pending chunk as one batch and resets the state. It returns early on an
            // empty chunk, so it can be called before every isolated operation and once at the end
            // of a group without producing empty batches.
            void FlushChunk()
            {
                if (pendingChunk.Count == 0)
                {
                    return;
                }

                // Copied to an array because the list is cleared and reused for the next chunk.
                ChangePlanOperation[] batchedOperations = pendingChunk.ToArray();
                batches.Add(new PatchBatch
                {
                    TargetPath = fileGroup.Key.TargetPath,
                    Operations = batchedOperations,
                    Reason = $"Chunked {batchedOperations.Length} operation(s) for safe sequential execution.",
                    RequiresLlm = batchedOperations.Any(operation => operation.RequiresLlm),
                    IsDeterministicPreferred = batchedOperations.All(operation => !operation.RequiresLlm && operation.RiskLevel != ChangeRiskLevel.High)
                });

                pendingChunk.Clear();
                chunkRisk = null;
                chunkScopeKey = null;
            }

            foreach (ChangePlanOperation operation in fileGroup)
            {
                // Flushing first keeps the order: operations gathered before the isolated one land
                // in an earlier batch.
                if (MustBeOwnBatch(operation))
                {
                    FlushChunk();

                    batches.Add(new PatchBatch
                    {
                        TargetPath = fileGroup.Key.TargetPath,
                        Operations = new[] { operation },
                        Reason = operation.Type == ChangeOperationType.FullFileRewrite
                            ? "Full file rewrite isolated in a dedicated batch."
                            : "Explicit selected-range replacement isolated in a dedicated batch.",
                        RequiresLlm = operation.RequiresLlm,
                        IsDeterministicPreferred = !operation.RequiresLlm && operation.RiskLevel != ChangeRiskLevel.High
                    });

                    continue;
                }

                string scopeKey = BuildBatchScopeKey(operation);
                // A new chunk starts when the current one is full, or when the risk level or scope
                // key changes. For example, take a limit of 2 and operations A, B, C at Low risk
                // and D at High, all with key Symbol:Foo. A and B form one batch. C starts a new
                // chunk because the limit is reached. D flushes C on its own because its risk
                // differs. The result is three batches.
                if (pendingChunk.Count > 0 &&
                    (pendingChunk.Count >= maxOperationsPerBatch ||
                     (chunkRisk.HasValue && chunkRisk.Value != operation.RiskLevel) ||
                     !string.Equals(chunkScopeKey, scopeKey, StringComparison.Ordinal)))
                {
                    FlushChunk();
                }

                pendingChunk.Add(operation);
                // Only a chunk's first operation sets its risk and scope. The check above
                // guarantees that later operations in the chunk match both.
                chunkRisk ??= operation.RiskLevel;
                chunkScopeKey ??= scopeKey;
            }

            // Flushes the rest of this group so no chunk spans two groups.
            FlushChunk();
        }

        // Each batch is recreated with a 1-based index and the final total, which is only known
        // once all groups are done.
        for (int index = 0; index < batches.Count; index++)
        {
            batches[index] = new PatchBatch
            {
                BatchIndex = index + 1,
                TotalBatches = batches.Count,
                TargetPath = batches[index].TargetPath,
                Operations = batches[index].Operations,
                Reason = batches[index].Reason,
                RequiresLlm = batches[index].RequiresLlm,
                IsDeterministicPreferred = batches[index].IsDeterministicPreferred
            };
        }

        return batches;
    }

    /// <summary>
    /// Full-file rewrites are always isolated. Range replacements are isolated only when their
    /// scope is a selection.
    /// </summary>
    private static bool MustBeOwnBatch(ChangePlanOperation operation)
    {
        if (operation.Type == ChangeOperationType.FullFileRewrite)
        {
            return true;
        }

        return operation.Type == ChangeOperationType.ReplaceSelectedRange &&
               operation.Scope == ChangeScope.Selection;
    }

    /// <summary>
    /// Symbol- and block-scoped operations with a non-blank symbol key on scope plus trimmed
    /// symbol, e.g. Symbol:Foo. All others key on scope alone, e.g. Block:file. Operations on two
    /// different symbols therefore end up in different batches.
    /// </summary>
    private static string BuildBatchScopeKey(ChangePlanOperation operation)
    {
        if (!string.IsNullOrWhiteSpace(operation.TargetSymbol) &&
            operation.Scope is ChangeScope.Symbol or ChangeScope.Block)
        {
            return $"{operation.Scope}:{operation.TargetSymbol.Trim()}";
        }

        return $"{operation.Scope}:file";
    }

    /// <summary>
    /// Equality for group keys: feature id compared ordinally, target path ordinally ignoring case.
    /// </summary>
    private sealed class TupleComparer : IEqualityComparer<(string FeatureId, string TargetPath)>
    {
        public static readonly TupleComparer Instance = new();

        public bool Equals((string FeatureId, string TargetPath) left, (string FeatureId, string TargetPath) right)
        {
            return string.Equals(left.FeatureId, right.FeatureId, StringComparison.Ordinal) &&
                   string.Equals(left.TargetPath, right.TargetPath, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((string FeatureId, string TargetPath) value)
        {
            // The path is lower-cased before hashing so that keys Equals treats as equal also hash
            // alike.
            return HashCode.Combine(value.FeatureId, value.TargetPath.ToLowerInvariant());
        }
    }
}
