/*
 * Chooses an ordered list of patch strategies for a patch intent. The intent's language or file
 * extension picks a C# branch or a non-code branch. Each branch then adds strategies based on
 * legacy search/replace edits, selection-plus-hash data and file type. The list keeps the order in
 * which strategies were added, and the result can be empty.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchStrategySelector
{
    /// <summary>
    /// Language wins when it says "csharp" or "c#" in any case. Otherwise a ".cs" target path or
    /// active file also picks the C# branch.
    /// </summary>
    public IReadOnlyList<PatchStrategy> SelectStrategies(PatchIntent intent)
    {
        var isCSharp = IsCSharp(intent);
        if (!isCSharp)
        {
            return SelectNonCodeStrategies(intent);
        }

        return SelectCSharpStrategies(intent);
    }

    private static IReadOnlyList<PatchStrategy> SelectCSharpStrategies(PatchIntent intent)
    {
        var hasRangeHashSignals = HasRangeHashSignals(intent);
        var hasLegacyEdits = intent.LegacyEdits is { Count: > 0 };
        var hasLlmRequiredOps = intent.OperationBatch.Any(operation => operation.RequiresLlm);
        var hasStructuralIntent = IsStructurallyRecognizableObjective(intent.Objective);

        // An operation that needs the LLM with no legacy edits to fall back on yields an empty
        // list, meaning no strategy is offered.
        if (hasLlmRequiredOps && !hasLegacyEdits)
        {
            return Array.Empty<PatchStrategy>();
        }

        var strategies = new List<PatchStrategy>();

        // Legacy edits take priority over range/hash data. Text-matching strategies come first,
        // from exact to fuzzy to LLM re-anchoring, and the AST strategy is appended only when the
        // objective names a recognised structural edit.
        if (hasLegacyEdits)
        {
            strategies.Add(PatchStrategy.ExactSearchReplace);
            strategies.Add(PatchStrategy.NormalizedSearchReplace);
            strategies.Add(PatchStrategy.ContextWindowAnchorPatch);
            strategies.Add(PatchStrategy.TokenAwareFuzzyPatch);
            strategies.Add(PatchStrategy.LlmReanchor);
            if (hasStructuralIntent)
            {
                strategies.Add(PatchStrategy.CSharpAstSymbolPatch);
            }

            return strategies.Distinct().ToArray();
        }

        // Without legacy edits, a selection plus a prior hash puts RangeHashPatch ahead of the AST
        // strategy, which is always the last entry here.
        if (hasRangeHashSignals)
        {
            strategies.Add(PatchStrategy.RangeHashPatch);
        }

        strategies.Add(PatchStrategy.CSharpAstSymbolPatch);

        return strategies.Distinct().ToArray();
    }

    private static IReadOnlyList<PatchStrategy> SelectNonCodeStrategies(PatchIntent intent)
    {
        // RangeHashPatch always comes first for non-C# files, even when the intent carries no
        // selection or hash.
        var strategies = new List<PatchStrategy> { PatchStrategy.RangeHashPatch };

        if (HasTokenizerSignals(intent))
        {
            strategies.Add(PatchStrategy.TokenAwareFuzzyPatch);
        }

        if (intent.LegacyEdits is { Count: > 0 })
        {
            strategies.Add(PatchStrategy.ExactSearchReplace);
            strategies.Add(PatchStrategy.NormalizedSearchReplace);
            strategies.Add(PatchStrategy.ContextWindowAnchorPatch);
            strategies.Add(PatchStrategy.LlmReanchor);
        }

        return strategies.Distinct().ToArray();
    }

    private static bool IsCSharp(PatchIntent intent)
    {
        if (string.Equals(intent.Language, "csharp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intent.Language, "c#", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Extensions compare case-insensitively, so "Program.CS" also counts as C#.
        return string.Equals(Path.GetExtension(intent.TargetPath), ".cs", StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetExtension(intent.ActiveFile), ".cs", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasRangeHashSignals(PatchIntent intent)
    {
        // Any one of a start line, an end line or non-blank selected text is enough, but a
        // non-blank prior hash is also required.
        var hasRange = intent.SelectionStartLine.HasValue || intent.SelectionEndLine.HasValue
                       || !string.IsNullOrWhiteSpace(intent.SelectedText);
        return hasRange && !string.IsNullOrWhiteSpace(intent.TargetHashBefore);
    }

    private static bool HasTokenizerSignals(PatchIntent intent)
    {
        var extension = Path.GetExtension(intent.TargetPath);
        // The pattern match is case-sensitive, so ".JSON" does not qualify while ".json" does.
        return extension is ".cs" or ".ts" or ".js" or ".md" or ".tsx" or ".jsx" or ".json";
    }

    /// <summary>
    /// Plain substring checks on the lowercased objective, so "Please ADD LOGGING here" matches.
    /// </summary>
    private static bool IsStructurallyRecognizableObjective(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        var normalized = objective.ToLowerInvariant();
        return normalized.Contains("add logging", StringComparison.Ordinal)
               || normalized.Contains("add using", StringComparison.Ordinal)
               || normalized.Contains("insert statement", StringComparison.Ordinal)
               || normalized.Contains("add method", StringComparison.Ordinal)
               || normalized.Contains("add field", StringComparison.Ordinal)
               || normalized.Contains("guard clause", StringComparison.Ordinal);
    }

    /// <summary>
    /// True only for exactly one legacy edit whose search and replace are both non-blank, with
    /// search at most 40 characters and replace at most 80.
    /// </summary>
    private static bool HasTinyLegacyEdit(PatchIntent intent)
    {
        if (intent.LegacyEdits is not { Count: 1 })
        {
            return false;
        }

        var edit = intent.LegacyEdits[0];
        if (string.IsNullOrWhiteSpace(edit.Search) || string.IsNullOrWhiteSpace(edit.Replace))
        {
            return false;
        }

        return edit.Search.Length <= 40 && edit.Replace.Length <= 80;
    }
}
