/*
 * Describes a patch to one file as a list of operations and checks their shape before use.
 * Validate gathers every problem into one error list rather than stopping at the first, but an
 * empty operation list ends the check at once.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public sealed class StructuredPatchProposal
{
    public string TargetPath { get; init; } = string.Empty;
    public List<PatchOperation> Operations { get; init; } = new();

    public PatchValidationResult Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(TargetPath))
        {
            errors.Add("TargetPath is required.");
        }

        // Returning here skips the per-operation checks, and a TargetPath error added above is
        // still reported.
        if (Operations.Count == 0)
        {
            errors.Add("At least one patch operation is required.");
            return new PatchValidationResult { IsValid = false, Errors = errors };
        }

        for (var index = 0; index < Operations.Count; index++)
        {
            var operation = Operations[index];
            if (IsNoOp(operation))
            {
                errors.Add($"Operation[{index}] is empty/no-op.");
            }

            // A range needs both ends with StartLine <= EndLine, so 5..5 passes and 6..5 fails.
            // Other operation types get no range check.
            if (operation.OperationType == PatchOperationType.ReplaceLineRange &&
                (!operation.StartLine.HasValue ||
                 !operation.EndLine.HasValue ||
                 operation.StartLine.Value > operation.EndLine.Value))
            {
                errors.Add($"Operation[{index}] has invalid line range.");
            }
        }

        return new PatchValidationResult
        {
            IsValid = errors.Count == 0,
            Errors = errors
        };
    }

    /// <summary>
    /// An operation is a no-op when Content, SearchText and ReplaceText are all blank, or when
    /// search and replace are both non-blank and ordinally equal. Search "a" with replace "b" is
    /// not a no-op.
    /// </summary>
    private static bool IsNoOp(PatchOperation op)
    {
        var hasReplacement = !string.IsNullOrWhiteSpace(op.Content);
        var hasSearchOrReplace = !string.IsNullOrWhiteSpace(op.SearchText) || !string.IsNullOrWhiteSpace(op.ReplaceText);
        var hasEqualSearchReplace = !string.IsNullOrWhiteSpace(op.SearchText) &&
                                    !string.IsNullOrWhiteSpace(op.ReplaceText) &&
                                    string.Equals(op.SearchText ?? string.Empty, op.ReplaceText ?? string.Empty, StringComparison.Ordinal);
        return (!hasReplacement && !hasSearchOrReplace) || hasEqualSearchReplace;
    }
}
