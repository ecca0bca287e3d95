/*
 * Decides whether a proposed edit to a file stays inside a set of allowed line ranges and stays
 * small enough. Validate first diffs the original and updated lines with a Myers shortest-edit
 * search (BuildOperations, then BuildOperationsFromTrace), which yields Equal, Delete and Insert
 * operations numbered from the request's FileBaseLine. Those operations are then checked against
 * the normalized scopes, counted against the configured line limit, and tested for a whole-file
 * rewrite. Every failed rule adds one message, and the result is valid only when no message was
 * added.
 */
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

public sealed class EditScopeValidator : IEditScopeValidator
{
    /// <summary>
    /// The options value is read once, when this validator is constructed.
    /// </summary>
    private readonly EditScopeValidationOptions _options;

    public EditScopeValidator(IOptions<EditScopeValidationOptions> options)
    {
        _options = options.Value;
    }

    public EditScopeValidationResult Validate(EditScopeValidationRequest request)
    {
        var issues = new List<string>();
        var normalizedScopes = NormalizeScopes(request.AllowedScopes);
        var diffOperations = BuildOperations(request.OriginalFileLines, request.UpdatedFileLines, request.FileBaseLine);
        // Equal operations are dropped, so every later count and scope check sees only deleted and
        // inserted lines.
        var changedOperations = diffOperations.Where(operation => operation.Kind != DiffOperationKind.Equal).ToArray();
        var deletedLines = changedOperations.Count(operation => operation.Kind == DiffOperationKind.Delete);
        var insertedLines = changedOperations.Count(operation => operation.Kind == DiffOperationKind.Insert);
        // A replaced line appears as one delete plus one insert, so the larger side is used: 3
        // deletes and 5 inserts count as 5 changed lines, not 8.
        var changedLineCount = Math.Max(deletedLines, insertedLines);
        var touchedScopeCount = CountTouchedScopes(changedOperations, normalizedScopes);

        // When whole-file rewrites are allowed, neither the scope check nor the line limit is
        // applied.
        if (!request.AllowsWholeFileRewrite)
        {
            // One operation outside every scope is enough, and the loop stops so the message is
            // added at most once.
            foreach (var operation in changedOperations)
            {
                if (!IsWithinAllowedScopes(operation, normalizedScopes))
                {
                    issues.Add("Edit modifies lines outside anchor scope.");
                    break;
                }
            }

            // Pure deletions skip the size limit, so removing 50 lines passes even with
            // MaxChangedLines set to 10. The limit is floored at 1, so a zero or negative setting
            // still permits a single-line change.
            var deletionOnlyReduction = insertedLines == 0 && deletedLines > 0;
            if (!deletionOnlyReduction && changedLineCount > Math.Max(1, _options.MaxChangedLines))
            {
                issues.Add($"Edit changes too many lines. Maximum allowed is {_options.MaxChangedLines}.");
            }
        }

        // Floored at 1 so an empty original file does not divide by zero; any change to such a
        // file then has a ratio of at least 1.
        var originalLineCount = Math.Max(1, request.OriginalFileLines.Count);
        var changeRatio = (double)changedLineCount / originalLineCount;
        // Example: 6 changed lines in a 10-line file give a ratio of 0.6, which is broad when
        // FullFileRewriteThreshold is 0.6 or lower. The changedLineCount guard keeps an unchanged
        // file from being flagged.
        var broadRewrite =
            changedLineCount > 0 &&
            (CoversWholeFile(changedOperations, request.FileBaseLine, request.OriginalFileLines.Count)
                || changeRatio >= _options.FullFileRewriteThreshold);

        if (broadRewrite && !request.AllowsWholeFileRewrite)
        {
            issues.Add("Full-file rewrite is not allowed.");
        }

        return new EditScopeValidationResult(issues.Count == 0, issues, changedLineCount, touchedScopeCount);
    }

    private static bool IsWithinAllowedScopes(
        DiffOperation operation,
        IReadOnlyList<EditScopeRange> allowedScopes)
    {
        // With no usable scopes, every change counts as out of scope, so any edit fails unless
        // whole-file rewrites are allowed.
        if (allowedScopes.Count == 0)
        {
            return false;
        }

        return allowedScopes.Any(scope => IsWithinScope(operation, scope));
    }

    /// <summary>
    /// A scope is counted once however many operations fall in it, and an operation inside
    /// overlapping scopes counts toward each of them; the set relies on EditScopeRange equality.
    /// </summary>
    private static int CountTouchedScopes(
        IReadOnlyList<DiffOperation> changedOperations,
        IReadOnlyList<EditScopeRange> allowedScopes)
    {
        var touchedScopes = new HashSet<EditScopeRange>();
        foreach (var changedOperation in changedOperations)
        {
            foreach (var scope in allowedScopes)
            {
                if (IsWithinScope(changedOperation, scope))
                {
                    touchedScopes.Add(scope);
                }
            }
        }

        return touchedScopes.Count;
    }

    private static bool CoversWholeFile(
        IReadOnlyList<DiffOperation> changedOperations,
        int fileBaseLine,
        int fileLineCount)
    {
        if (changedOperations.Count == 0 || fileLineCount == 0)
        {
            return false;
        }

        // Example: FileBaseLine 1 with 10 lines gives an end line of 10. The edit counts as
        // whole-file only if some change sits at or before the first line and some change sits at
        // or after the last; Insert operations are judged by their NewStart.
        var fileEndLine = fileBaseLine + fileLineCount - 1;
        var startsNearFileStart = changedOperations.Any(operation => operation.Kind switch
        {
            DiffOperationKind.Delete => operation.OldStart <= fileBaseLine,
            DiffOperationKind.Insert => operation.NewStart <= fileBaseLine,
            _ => false,
        });
        var endsNearFileEnd = changedOperations.Any(operation => operation.Kind switch
        {
            DiffOperationKind.Delete => operation.OldStart >= fileEndLine,
            DiffOperationKind.Insert => operation.NewStart >= fileEndLine,
            _ => false,
        });
        return startsNearFileStart && endsNearFileEnd;
    }

    private static bool IsWithinScope(DiffOperation operation, EditScopeRange scope)
    {
        // Allowing EndLine + 1 for an Insert lets an insertion land directly after the scope's
        // last line. Example: original a,b and updated a,x,b from base 1 give x an OldStart of 2,
        // which fits scope 1..1 as well as scope 2..2.
        return operation.Kind switch
        {
            DiffOperationKind.Delete => operation.OldStart >= scope.StartLine && operation.OldStart <= scope.EndLine,
            DiffOperationKind.Insert => operation.OldStart >= scope.StartLine && operation.OldStart <= (scope.EndLine + 1),
            _ => true,
        };
    }

    /// <summary>
    /// Ranges whose EndLine is below StartLine are discarded rather than swapped, and duplicates
    /// are merged by EditScopeRange equality.
    /// </summary>
    private static IReadOnlyList<EditScopeRange> NormalizeScopes(IReadOnlyList<EditScopeRange> scopes)
    {
        return scopes
            .Where(scope => scope.EndLine >= scope.StartLine)
            .Distinct()
            .OrderBy(scope => scope.StartLine)
            .ThenBy(scope => scope.EndLine)
            .ToArray();
    }

    private static List<DiffOperation> BuildOperations(
        IReadOnlyList<string> originalLines,
        IReadOnlyList<string> updatedLines,
        int baseLine)
    {
        // Trailing spaces and tabs are ignored for matching only, so whitespace at line ends never
        // counts as a change; the operations still carry the untrimmed text.
        var left = originalLines.Select(line => line.TrimEnd(' ', '\t')).ToArray();
        var right = updatedLines.Select(line => line.TrimEnd(' ', '\t')).ToArray();
        // Myers state: each key is a diagonal k = x - y and each value is the furthest
        // original-line index x reached on it. The seed at diagonal 1 makes the first step start
        // at (0, 0).
        var frontier = new Dictionary<int, int> { [1] = 0 };
        // One frontier snapshot per edit distance, kept so the path can be walked back afterwards.
        var trace = new List<Dictionary<int, int>>();
        var max = left.Length + right.Length;

        for (var distance = 0; distance <= max; distance++)
        {
            var currentFrontier = new Dictionary<int, int>();
            for (var diagonal = -distance; diagonal <= distance; diagonal += 2)
            {
                // Move down (an insertion) from diagonal k + 1 or right (a deletion) from k - 1,
                // whichever neighbour reached further; the edge diagonals have only one choice.
                var useDown =
                    diagonal == -distance ||
                    (diagonal != distance && GetFrontier(frontier, diagonal - 1) < GetFrontier(frontier, diagonal + 1));
                var x = useDown ? GetFrontier(frontier, diagonal + 1) : GetFrontier(frontier, diagonal - 1) + 1;
                var y = x - diagonal;

                // Follow matching lines along the diagonal without adding to the edit distance.
                while (x < left.Length && y < right.Length && string.Equals(left[x], right[y], StringComparison.Ordinal))
                {
                    x++;
                    y++;
                }

                currentFrontier[diagonal] = x;
                // Both sequences are used up, so this distance gives the shortest edit script and
                // backtracking starts from this trace.
                if (x >= left.Length && y >= right.Length)
                {
                    trace.Add(currentFrontier);
                    return BuildOperationsFromTrace(trace, originalLines, updatedLines, baseLine);
                }
            }

            trace.Add(currentFrontier);
            frontier = currentFrontier;
        }

        return new List<DiffOperation>();
    }

    private static List<DiffOperation> BuildOperationsFromTrace(
        IReadOnlyList<Dictionary<int, int>> trace,
        IReadOnlyList<string> originalLines,
        IReadOnlyList<string> updatedLines,
        int baseLine)
    {
        var operations = new List<DiffOperation>();
        // Walks back from the end point, repeating the forward down-or-right choice at each
        // distance to recover which neighbouring diagonal each step came from.
        var x = originalLines.Count;
        var y = updatedLines.Count;

        for (var distance = trace.Count - 1; distance >= 0; distance--)
        {
            var frontier = distance == 0 ? new Dictionary<int, int> { [1] = 0 } : trace[distance - 1];
            var diagonal = x - y;
            var insertion =
                diagonal == -distance ||
                (diagonal != distance && GetFrontier(frontier, diagonal - 1) < GetFrontier(frontier, diagonal + 1));
            var previousDiagonal = insertion ? diagonal + 1 : diagonal - 1;
            var previousFrontier = frontier;
            var previousX = GetFrontier(previousFrontier, previousDiagonal);
            var previousY = previousX - previousDiagonal;

            // Lines passed on the diagonal since the previous frontier are unchanged and emitted
            // as Equal.
            while (x > previousX && y > previousY)
            {
                operations.Add(new DiffOperation(DiffOperationKind.Equal, originalLines[x - 1]));
                x--;
                y--;
            }

            // Distance 0 has no edit step before its matching run.
            if (distance == 0)
            {
                continue;
            }

            if (insertion)
            {
                operations.Add(new DiffOperation(DiffOperationKind.Insert, updatedLines[y - 1]));
                y--;
                continue;
            }

            operations.Add(new DiffOperation(DiffOperationKind.Delete, originalLines[x - 1]));
            x--;
        }

        // Operations are collected last to first, so any lines left before the start point are
        // emitted here and end up first after the reversal.
        while (x > 0)
        {
            operations.Add(new DiffOperation(DiffOperationKind.Delete, originalLines[x - 1]));
            x--;
        }

        while (y > 0)
        {
            operations.Add(new DiffOperation(DiffOperationKind.Insert, updatedLines[y - 1]));
            y--;
        }

        operations.Reverse();

        // Numbering from baseLine: Equal advances both counters, Delete advances only the original
        // one and Insert only the updated one, so an Insert's OldStart is the original line it
        // precedes.
        var originalLine = baseLine;
        var updatedLine = baseLine;
        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            operations[index] = operation.Kind switch
            {
                DiffOperationKind.Equal => operation with { OldStart = originalLine++, NewStart = updatedLine++ },
                DiffOperationKind.Delete => operation with { OldStart = originalLine++, NewStart = updatedLine },
                DiffOperationKind.Insert => operation with { OldStart = originalLine, NewStart = updatedLine++ },
                _ => operation,
            };
        }

        return operations;
    }

    private static int GetFrontier(IReadOnlyDictionary<int, int> frontier, int diagonal)
    {
        // A diagonal that has not been reached yet reads as 0.
        return frontier.TryGetValue(diagonal, out var value) ? value : 0;
    }

    private enum DiffOperationKind
    {
        Equal,
        Delete,
        Insert,
    }

    /// <summary>
    /// Kind and text of one diffed line; OldStart and NewStart stay 0 until the numbering pass
    /// after reversal.
    /// </summary>
    private readonly record struct DiffOperation(
        DiffOperationKind Kind,
        string Line,
        int OldStart = 0,
        int NewStart = 0);
}
