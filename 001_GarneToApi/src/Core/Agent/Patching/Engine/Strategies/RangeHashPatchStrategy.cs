/*
 * Replaces a 1-based, inclusive range of lines with new text, guarded by an optional hash of the
 * whole file taken before the edit. The hash is checked first, then the range is validated against
 * the LF-split lines, and ResolveReplacement picks the new lines from the intent. No text is
 * matched, no NoChangeNeeded case exists, and the result is joined with LF.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class RangeHashPatchStrategy
{
    private readonly IContentHashService _contentHashService;

    public RangeHashPatchStrategy(IContentHashService? contentHashService = null)
    {
        _contentHashService = contentHashService ?? new ContentHashService();
    }

    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceContent)
    {
        var content = sourceContent ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(intent.TargetHashBefore))
        {
            // The hash is computed over the raw content before CRLF conversion and compared
            // ignoring case. When TargetHashBefore is blank, the check is skipped.
            var currentHash = _contentHashService.Compute(content);
            if (!string.Equals(currentHash, intent.TargetHashBefore, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(AgentFailureType.StaleFileHash, "File hash changed before range patch could be applied.");
            }
        }

        if (!intent.SelectionStartLine.HasValue || !intent.SelectionEndLine.HasValue)
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "RangeHashPatch requires selection start/end lines.");
        }

        var start = intent.SelectionStartLine.Value;
        var end = intent.SelectionEndLine.Value;
        if (start <= 0 || end <= 0 || start > end)
        {
            return Fail(AgentFailureType.PatchValidationFailed, "Invalid selection range provided.");
        }

        // Splitting keeps a trailing empty segment: "a\nb\n" gives three lines, so end may name
        // the empty line after the final newline.
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        if (end > lines.Length)
        {
            return Fail(AgentFailureType.PatchValidationFailed, "Selection range exceeds file length.");
        }

        var replacementLines = ResolveReplacement(intent);
        var updatedLines = new List<string>(lines.Length - (end - start + 1) + replacementLines.Count);
        updatedLines.AddRange(lines.Take(start - 1));
        updatedLines.AddRange(replacementLines);
        updatedLines.AddRange(lines.Skip(end));

        var updated = string.Join("\n", updatedLines);
        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.RangeHashPatch,
            ProposedContent = updated,
            IsDeterministic = true,
            UsedSearchReplaceFallback = false
        };
    }

    /// <summary>
    /// Takes the first structured operation with non-whitespace content, else the first legacy edit
    /// with a non-whitespace replace, else SelectedText. If all are blank, the empty list makes the
    /// patch delete the range.
    /// </summary>
    private static List<string> ResolveReplacement(PatchIntent intent)
    {
        var replacement = intent.StructuredOperations?
            .FirstOrDefault(op => !string.IsNullOrWhiteSpace(op.Content))
            ?.Content;

        if (!string.IsNullOrWhiteSpace(replacement))
        {
            return replacement.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        }

        var legacyReplace = intent.LegacyEdits?
            .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Replace))
            ?.Replace;

        if (!string.IsNullOrWhiteSpace(legacyReplace))
        {
            return legacyReplace.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        }

        if (!string.IsNullOrWhiteSpace(intent.SelectedText))
        {
            return intent.SelectedText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        }

        return new List<string>();
    }

    private static PatchStrategyExecutionResult Fail(AgentFailureType type, string message)
        => new()
        {
            Success = false,
            Strategy = PatchStrategy.RangeHashPatch,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true
        };
}
