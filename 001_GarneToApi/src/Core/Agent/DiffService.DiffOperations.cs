/*
 * Private value types for a line diff: each operation marks one line as kept, removed or added
 * with its old and new start positions and renders as a prefixed diff line, and the other types
 * pair an operation with an index or hold ranges and hunks with old and new starts and counts.
 */
namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    private enum DiffOperationKind
    {
        Equal,
        Delete,
        Insert
    }

    private readonly record struct DiffOperation(
        DiffOperationKind Kind,
        string Line,
        int OldStart,
        int NewStart)
    {
        /// <summary>
        /// Converts this internal operation into the public diff-line representation.
        /// </summary>
        /// <returns>The public diff-style line.</returns>
        public string ToDiffLine()
        {
            // A Delete of "foo" yields "-foo"; a Kind cast from a value outside the enum reaches
            // the throwing arm.
            return Kind switch
            {
                DiffOperationKind.Equal => " " + Line,
                DiffOperationKind.Delete => "-" + Line,
                DiffOperationKind.Insert => "+" + Line,
                _ => throw new InvalidOperationException("Unsupported diff operation.")
            };
        }
    }

    private readonly record struct IndexedDiffOperation(int Index, DiffOperation Operation);

    private readonly record struct HunkRange(int StartIndex, int EndIndex);

    private readonly record struct DiffRange(int Start, int Count);

    private readonly record struct UnifiedDiffHunk(
        int OldStart,
        int OldCount,
        int NewStart,
        int NewCount,
        IReadOnlyList<string> Lines);
}
