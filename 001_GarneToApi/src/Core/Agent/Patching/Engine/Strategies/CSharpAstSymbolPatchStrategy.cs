/*
 * Applies planned statement insertions to C# source text without writing any implementation code
 * itself. TryApply checks that the target is C#, then hands the batch's InsertStatement operations
 * to the planned-insert path; without such operations it fails as unsupported. Each missing insert
 * is placed before or after a text anchor that must occur exactly once, or exactly once inside
 * methods named by the operation's target symbol, with all matching done on LF-normalized text.
 * The result is restored to CRLF when the input contained any CRLF, then parsed with Roslyn for
 * syntax errors and checked for oversized change blocks. Every result, success or failure, is
 * tagged as the deterministic CSharpAstSymbolPatch strategy.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Core.Agent.Patching.CSharp;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

/// <summary>
/// Structured C# patch application strategy for deterministic fallback/validation.
/// Uses symbol-aware parsing/modification and never performs blind replacements.
/// </summary>
public sealed class CSharpAstSymbolPatchStrategy
{
    /// <summary>
    /// Thresholds for IsLargeFormattingDiff; a patch is rejected only when its changed block
    /// exceeds both the line count and the ratio of the original line count.
    /// </summary>
    private const int MaxAllowedChangedLines = 20;
    private const double MaxAllowedChangeRatio = 0.2; // 20%
    private readonly CSharpSymbolLocator _symbolLocator;
    private readonly CSharpMethodModifier _methodModifier;

    public CSharpAstSymbolPatchStrategy(CSharpSymbolLocator? symbolLocator = null)
    {
        _symbolLocator = symbolLocator ?? new CSharpSymbolLocator();
        _methodModifier = new CSharpMethodModifier();
    }

    /// <summary>
    /// Returns the planned-insert result when the batch has InsertStatement operations, otherwise a
    /// failure; a null sourceCode is treated as empty text.
    /// </summary>
    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceCode)
    {
        // A target counts as C# when its language is "csharp" or "c#" (any case) or its path ends
        // in ".cs".
        if (!IsCSharpTarget(intent))
            return Fail(AgentFailureType.UnsupportedPatchOperation, "C# AST strategy supports only .cs or csharp targets.");

        // Null here means the batch had no InsertStatement operations, so nothing deterministic
        // applies.
        var deterministicPlan = TryApplyPlannedInsertOperations(intent, sourceCode ?? string.Empty);
        if (deterministicPlan is not null)
            return deterministicPlan;

        // Generic method authoring is model-driven. C# AST owns syntax validation and exact replacement only.
        return Fail(
            AgentFailureType.UnsupportedPatchOperation,
            "C# AST strategy does not author implementation code for generic modify requests. Use LLM-generated edits or explicit deterministic operation metadata.");
    }

    /// <summary>
    /// Returns null only when no InsertStatement operations exist; in every other case it returns a
    /// success or failure result. Operations are applied in batch order to one working copy, so a
    /// later anchor is searched in text that already holds earlier inserts.
    /// </summary>
    private static PatchStrategyExecutionResult? TryApplyPlannedInsertOperations(PatchIntent intent, string sourceCode)
    {
        var insertOperations = intent.OperationBatch
            .Where(operation => operation.Type == ChangeOperationType.InsertStatement)
            .ToArray();
        if (insertOperations.Length == 0)
            return null;

        // One operation that needs a model fails the whole batch, even if the rest could be
        // applied deterministically.
        if (insertOperations.Any(operation => operation.RequiresLlm))
        {
            return Fail(
                AgentFailureType.UnsupportedPatchOperation,
                "Planned insert operation requires LLM-generated implementation; deterministic AST strategy will not invent code.");
        }

        if (insertOperations.All(operation => operation.AlreadySatisfied))
            return Fail(AgentFailureType.NoChangeNeeded, "All planned insert operations are already satisfied.");

        // Operations without anchor or insert text are dropped silently here; if that leaves
        // nothing, the result is NoChangeNeeded rather than an error.
        var missingInserts = insertOperations
            .Where(operation => !operation.AlreadySatisfied)
            .Where(operation => !string.IsNullOrWhiteSpace(operation.AnchorText) && !string.IsNullOrWhiteSpace(operation.InsertText))
            .ToArray();
        if (missingInserts.Length == 0)
            return Fail(AgentFailureType.NoChangeNeeded, "No missing planned insert operations were available to apply.");

        var originalSource = sourceCode ?? string.Empty;
        // Any CRLF in the input makes the whole output CRLF, so a file with mixed endings comes
        // back uniformly CRLF.
        var hadCrLf = originalSource.Contains("\r\n", StringComparison.Ordinal);
        var workingSource = NormalizeLineEndings(originalSource);
        var changed = false;

        foreach (var operation in missingInserts)
        {
            // Trailing newlines are trimmed so the single "\n" used to join anchor and insert does
            // not leave a blank line.
            var anchor = NormalizeLineEndings(operation.AnchorText ?? string.Empty).TrimEnd('\n');
            var insert = NormalizeLineEndings(operation.InsertText ?? string.Empty).TrimEnd('\n');
            if (string.IsNullOrWhiteSpace(anchor) || string.IsNullOrWhiteSpace(insert))
                continue;
            // Only log-style lines are deduplicated, so a non-logging insert is never skipped as
            // already present.
            if (ContainsEquivalentLine(workingSource, insert))
                continue;

            // A missing or ambiguous anchor aborts the whole batch, discarding inserts already
            // made to the working copy.
            if (!TryFindUniqueAnchorIndex(workingSource, anchor, operation, out var anchorStart, out var failureType, out var failureMessage))
                return Fail(failureType, failureMessage);

            // Any position other than "After" (ignoring case) inserts before the anchor; for
            // anchor "return x;" and insert "Log();" After gives "return x;\nLog();". The insert
            // text is used as given, with no indentation added.
            var insertText = operation.InsertPosition.Equals("After", StringComparison.OrdinalIgnoreCase)
                ? anchor + "\n" + insert
                : insert + "\n" + anchor;
            // The matched anchor is replaced by itself plus the insert, so only that one
            // occurrence changes.
            workingSource = workingSource[..anchorStart] + insertText + workingSource[(anchorStart + anchor.Length)..];
            changed = true;
        }

        // changed stays false when every operation was skipped as blank or already logged.
        if (!changed || string.Equals(workingSource, NormalizeLineEndings(originalSource), StringComparison.Ordinal))
            return Fail(AgentFailureType.NoChangeNeeded, "All planned insert operations were already satisfied.");

        var proposed = hadCrLf ? workingSource.Replace("\n", "\r\n", StringComparison.Ordinal) : workingSource;
        // Only syntax errors are caught; the parse builds no compilation, so unknown names or type
        // errors still pass.
        if (!IsValidCSharp(proposed))
            return Fail(AgentFailureType.PatchValidationFailed, "Planned insert operations produced invalid C# syntax.");
        if (IsLargeFormattingDiff(originalSource, proposed))
            return Fail(AgentFailureType.PatchValidationFailed, "Patch rejected because formatting-only churn is too large for planned insert operations.");

        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.CSharpAstSymbolPatch,
            ProposedContent = proposed,
            UsedSearchReplaceFallback = false,
            IsDeterministic = true
        };
    }

    /// <summary>
    /// Only source lines containing one of the listed logging calls are compared, and both sides
    /// are normalized, so Console.WriteLine("Started import") and Console.WriteLine("Starting
    /// import") both become "console writeline seed import" and count as equal.
    /// </summary>
    private static bool ContainsEquivalentLine(string source, string insert)
    {
        var normalizedInsert = NormalizeLogIntent(insert);
        return source.Split('\n')
            .Where(line => line.Contains("Console.WriteLine", StringComparison.Ordinal)
                || line.Contains("logger.Log", StringComparison.Ordinal)
                || line.Contains("console.log", StringComparison.Ordinal)
                || line.Contains("print(", StringComparison.Ordinal)
                || line.Contains("System.out.println", StringComparison.Ordinal))
            .Select(NormalizeLogIntent)
            .Any(line => string.Equals(line, normalizedInsert, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The out values start as the not-found failure. One exact match succeeds, zero keeps
    /// not-found, and several matches fall back to a search scoped to the target method before
    /// reporting the anchor as ambiguous.
    /// </summary>
    private static bool TryFindUniqueAnchorIndex(
        string source,
        string anchor,
        ChangePlanOperation operation,
        out int index,
        out AgentFailureType failureType,
        out string failureMessage)
    {
        index = -1;
        failureType = AgentFailureType.PatchAnchorNotFound;
        failureMessage = $"Planned insert anchor was not found for operation '{operation.Description}'.";
        var matches = FindAllIndices(source, anchor);
        if (matches.Count == 1)
        {
            index = matches[0];
            return true;
        }

        if (matches.Count == 0)
            return false;

        if (!string.IsNullOrWhiteSpace(operation.TargetSymbol)
            && TryFindUniqueAnchorInsideTargetMethod(source, anchor, operation.TargetSymbol, out index))
        {
            return true;
        }

        failureType = AgentFailureType.AmbiguousPatchAnchor;
        failureMessage = $"Planned insert anchor matched multiple locations for operation '{operation.Description}'.";
        return false;
    }

    /// <summary>
    /// Parses the text with Roslyn and takes every method whose name equals targetSymbol exactly
    /// (case-sensitive), so all overloads are searched together. Matches found inside each method's
    /// text are shifted by the method's start to absolute offsets, and the result counts only when
    /// exactly one distinct offset remains.
    /// </summary>
    private static bool TryFindUniqueAnchorInsideTargetMethod(string source, string anchor, string targetSymbol, out int index)
    {
        index = -1;
        var parsed = CSharpSyntaxTree.ParseText(source);
        var root = parsed.GetCompilationUnitRoot();
        var methods = root.DescendantNodes().OfType<MethodDeclarationSyntax>()
            .Where(method => string.Equals(method.Identifier.Text, targetSymbol, StringComparison.Ordinal))
            .ToArray();
        var scopedMatches = new List<int>();
        foreach (var method in methods)
        {
            var span = method.Span;
            // Spans that are empty or fall outside the text are skipped so Substring cannot throw.
            if (span.Start < 0 || span.End > source.Length || span.Length <= 0)
                continue;
            var methodSource = source.Substring(span.Start, span.Length);
            foreach (var methodIndex in FindAllIndices(methodSource, anchor))
                scopedMatches.Add(span.Start + methodIndex);
        }

        // Identical offsets are collapsed before counting, so a duplicate offset does not make the
        // match ambiguous.
        var uniqueMatches = scopedMatches.Distinct().ToArray();
        if (uniqueMatches.Length != 1)
            return false;
        index = uniqueMatches[0];
        return true;
    }

    /// <summary>
    /// Ordinal search that advances one character past each hit, so overlapping matches are all
    /// reported: "aaa" searched for "aa" gives 0 and 1. Empty source or search returns an empty
    /// list, which callers treat as not found.
    /// </summary>
    private static IReadOnlyList<int> FindAllIndices(string source, string search)
    {
        var indices = new List<int>();
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(search))
            return indices;
        var searchStart = 0;
        while (searchStart <= source.Length - search.Length)
        {
            var found = source.IndexOf(search, searchStart, StringComparison.Ordinal);
            if (found < 0)
                break;
            indices.Add(found);
            searchStart = found + 1;
        }

        return indices;
    }

    private static MethodDeclarationSyntax? ResolveTargetMethod(PatchIntent intent, CompilationUnitSyntax root)
    {
        var methods = root.DescendantNodes().OfType<MethodDeclarationSyntax>()
            .Where(method => method.Body is not null)
            .ToArray();
        if (methods.Length == 0)
            return null;

        var cleanObjective = StripInjectedContext(intent.Objective);
        var exact = methods.FirstOrDefault(method => IsObjectiveHintMatch(cleanObjective, method.Identifier.Text));
        if (exact is not null)
            return exact;

        if (IsAddLoggingIntent(cleanObjective))
        {
            var objectiveTokens = ExtractHintTokens(cleanObjective);
            var targetFileToken = Path.GetFileNameWithoutExtension(intent.TargetPath);
            if (!string.IsNullOrWhiteSpace(targetFileToken))
                objectiveTokens.Add(targetFileToken);

            var scored = methods
                .Select(method => new
                {
                    Method = method,
                    Score = ScoreMethodMatch(method.Identifier.Text, objectiveTokens)
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Method.Identifier.Text, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (scored.Length > 0 && scored[0].Score > 0)
                return scored[0].Method;
        }

        return methods.FirstOrDefault(method => method.Modifiers.Any(SyntaxKind.PublicKeyword)) ?? methods[0];
    }

    private static string StripInjectedContext(string input)
    {
        var normalized = (input ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        var markers = new[]
        {
            "Referenced files context:",
            "Referenced file context:",
            "Active editor context:",
            "Target file references:",
            "Available files:",
            "Referenced files:",
            "Workspace context:"
        };
        var cutIndex = -1;
        foreach (var marker in markers)
        {
            var idx = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                continue;
            if (cutIndex < 0 || idx < cutIndex)
                cutIndex = idx;
        }

        return cutIndex < 0 ? normalized : normalized[..cutIndex].Trim();
    }

    /// <summary>
    /// Failure results carry the same strategy, determinism and no-fallback flags as the success
    /// result.
    /// </summary>
    private static PatchStrategyExecutionResult Fail(
        AgentFailureType type,
        string message,
        string? userVisibleMessage = null)
        => new()
        {
            Success = false,
            Strategy = PatchStrategy.CSharpAstSymbolPatch,
            FailureType = type,
            FailureMessage = message,
            UserVisibleMessage = userVisibleMessage,
            UsedSearchReplaceFallback = false,
            IsDeterministic = true
        };

    private static bool IsCSharpTarget(PatchIntent intent)
        => string.Equals(intent.Language, "csharp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intent.Language, "c#", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(intent.TargetPath), ".cs", StringComparison.OrdinalIgnoreCase);

    private static bool IsAddLoggingIntent(string objective)
        => objective.Contains("add logging", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("logging", StringComparison.OrdinalIgnoreCase);

    private static bool IsObjectiveHintMatch(string objective, string methodName)
    {
        if (string.IsNullOrWhiteSpace(objective) || string.IsNullOrWhiteSpace(methodName))
            return false;
        return objective.Contains(methodName, StringComparison.OrdinalIgnoreCase);
    }

    private static HashSet<string> ExtractHintTokens(string objective)
        => objective
            .Split(new[] { ' ', '\t', '\r', '\n', '.', '/', '\\', ':', ';', ',', '(', ')', '[', ']', '{', '}', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length >= 3)
            .Select(token => token.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static int ScoreMethodMatch(string methodName, HashSet<string> tokens)
    {
        if (string.IsNullOrWhiteSpace(methodName) || tokens.Count == 0)
            return 0;

        var score = 0;
        foreach (var token in tokens)
        {
            if (string.Equals(methodName, token, StringComparison.OrdinalIgnoreCase))
                score += 4;
            else if (methodName.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                score += 2;
            else if (methodName.Contains(token, StringComparison.OrdinalIgnoreCase))
                score += 1;
        }

        return score;
    }

    private static bool HasEquivalentLoggingNearStart(MethodDeclarationSyntax method)
    {
        var statements = method.Body?.Statements ?? default;
        var firstStatements = statements.Take(3).Select(s => s.ToString());
        return firstStatements.Any(IsEquivalentLogLine);
    }

    private static int CountLoggingStatements(MethodDeclarationSyntax method)
    {
        var statements = method.Body?.DescendantNodes().OfType<StatementSyntax>() ?? Enumerable.Empty<StatementSyntax>();
        return statements.Count(s => IsEquivalentLogLine(s.ToString()));
    }

    private static bool IsEquivalentLogLine(string line)
        => line.Contains("Console.WriteLine", StringComparison.Ordinal)
            || line.Contains("logger.LogInformation", StringComparison.Ordinal)
            || line.Contains("logger.LogWarning", StringComparison.Ordinal)
            || line.Contains("logger.LogError", StringComparison.Ordinal);

    /// <summary>
    /// Any diagnostic of error severity from parsing rejects the text; warnings are ignored.
    /// </summary>
    private static bool IsValidCSharp(string source)
    {
        var parsed = CSharpSyntaxTree.ParseText(source);
        var diagnostics = parsed.GetDiagnostics();
        return !diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error);
    }

    /// <summary>
    /// Drops the lines shared at the start and end of both texts and treats the remaining middle
    /// block as changed, taking the larger of its before and after sizes. Example: 100 original
    /// lines with 25 changed gives 25 &gt; 20 and 0.25 &gt; 0.2, so it is rejected; 200 lines with
    /// 30 changed gives 0.15, so it passes.
    /// </summary>
    private static bool IsLargeFormattingDiff(string before, string after)
    {
        var beforeLines = NormalizeLineEndings(before ?? string.Empty).Split('\n');
        var afterLines = NormalizeLineEndings(after ?? string.Empty).Split('\n');

        var prefix = 0;
        while (prefix < beforeLines.Length
               && prefix < afterLines.Length
               && string.Equals(beforeLines[prefix], afterLines[prefix], StringComparison.Ordinal))
        {
            prefix++;
        }

        var suffix = 0;
        // The suffix is limited to the lines left after the prefix, so the two cannot overlap. For
        // one line inserted into a 10-line file at index 5, prefix and suffix are both 5, giving 0
        // changed lines before and 1 after.
        while (suffix < beforeLines.Length - prefix
               && suffix < afterLines.Length - prefix
               && string.Equals(
                   beforeLines[beforeLines.Length - 1 - suffix],
                   afterLines[afterLines.Length - 1 - suffix],
                   StringComparison.Ordinal))
        {
            suffix++;
        }

        var changedBefore = Math.Max(0, beforeLines.Length - prefix - suffix);
        var changedAfter = Math.Max(0, afterLines.Length - prefix - suffix);
        var changedLines = Math.Max(changedBefore, changedAfter);
        // At least 1, so an empty original cannot cause division by zero.
        var denominator = Math.Max(1, beforeLines.Length);
        var changeRatio = (double)changedLines / denominator;

        return changedLines > MaxAllowedChangedLines && changeRatio > MaxAllowedChangeRatio;
    }

    /// <summary>
    /// CRLF is replaced before lone CR, so "\r\n" becomes one "\n" rather than two.
    /// </summary>
    private static string NormalizeLineEndings(string value)
        => (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Lowercases, turns every run of non-alphanumeric characters into a space, maps start, finish
    /// and seed words to "seed", then collapses spaces, so messages that differ only in punctuation
    /// or in those words compare equal.
    /// </summary>
    private static string NormalizeLogIntent(string value)
    {
        var normalized = System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).ToLowerInvariant(), @"[^a-z0-9]+", " ");
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"\b(start|starting|started|begin|began|beginning|complete|completed|done|finish|finished|seeded|seeding|seed)\b",
            "seed");
        return System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ").Trim();
    }
}
