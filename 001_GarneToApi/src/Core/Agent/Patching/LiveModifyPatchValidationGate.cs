/*
 * Decides whether a proposed set of search/replace edits may be applied to one workspace file,
 * without writing anything to disk. Validate runs its checks in a fixed order and returns at the
 * first failure: edits present, target path known, approved-scope and root-cause-site matching,
 * workspace-root containment, and file existence. It then simulates the edits in memory against
 * the file text. For C# targets, the simulated text is checked for brace balance, Roslyn parse
 * errors, an ILogger added with no log call, and a constructor added to a static-only class.
 * Finally the no-op detector and the semantic verifier compare the before and after text.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GarneTo.Api.Core.Agent.Patching;

public sealed class LiveModifyPatchValidationGate : ILiveModifyPatchValidationGate
{
    /// <summary>
    /// These are the substrings that count as a logging call. When a patch newly introduces
    /// "ILogger&lt;", at least one of them must appear in the patched text.
    /// </summary>
    private static readonly string[] LoggerCallTokens =
    {
        ".LogInformation(",
        ".LogWarning(",
        ".LogError("
    };
    private readonly SemanticPatchVerifier _semanticPatchVerifier;
    private readonly NoOpPatchDetector _noOpPatchDetector;
    private readonly IWorkspacePathResolver _workspacePathResolver;
    private readonly IWorkspaceExecutionContextAccessor _workspaceExecutionContextAccessor;

    public LiveModifyPatchValidationGate(
        SemanticPatchVerifier? semanticPatchVerifier = null,
        NoOpPatchDetector? noOpPatchDetector = null,
        IWorkspacePathResolver? workspacePathResolver = null,
        IWorkspaceExecutionContextAccessor? workspaceExecutionContextAccessor = null)
    {
        // Every dependency is optional and falls back to a default instance.
        _semanticPatchVerifier = semanticPatchVerifier ?? new SemanticPatchVerifier(null);
        _noOpPatchDetector = noOpPatchDetector ?? new NoOpPatchDetector(null);
        _workspaceExecutionContextAccessor = workspaceExecutionContextAccessor ?? new WorkspaceExecutionContextAccessor();
        // The accessor is assigned first because the default resolver is built with it, so that
        // resolver and Validate read the same accessor.
        _workspacePathResolver = workspacePathResolver ?? new WorkspacePathResolver(_workspaceExecutionContextAccessor);
    }

    public LiveModifyPatchValidationResult Validate(AgentIntent intent, ModifyResult modifyResult)
    {
        if (modifyResult.Edits is null || modifyResult.Edits.Count == 0)
        {
            return Fail(AgentFailureType.PatchValidationFailed, "Modify result must include edits.");
        }

        // The "resolved-declaration" strategy skips all scope, existence, simulation and syntax
        // checks. TargetPath may even be null here, because no emptiness check runs on this
        // branch.
        if (string.Equals(modifyResult.AnchorStrategy, "resolved-declaration", StringComparison.Ordinal))
        {
            var resolvedTargetPath = NormalizePath(modifyResult.Edits.FirstOrDefault()?.TargetPath) ?? NormalizePath(intent.TargetPath);
            return new LiveModifyPatchValidationResult
            {
                IsValid = true,
                TargetPath = resolvedTargetPath
            };
        }

        // The first edit's path takes precedence over the intent's path. Later edits' TargetPath
        // values are never compared, and Simulate applies every edit to this one file.
        var targetPath = NormalizePath(modifyResult.Edits.FirstOrDefault()?.TargetPath) ?? NormalizePath(intent.TargetPath);
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return Fail(AgentFailureType.PatchValidationFailed, "Target path is missing.");
        }

        var absoluteTargetPath = _workspacePathResolver.ResolveAbsolutePath(
            targetPath,
            _workspaceExecutionContextAccessor.CurrentWorkspaceRoot);
        // A scaffold create requires the file to be missing on disk, plus one of three signals: a
        // scaffold intent kind, the new-file flag, or a single pure-insertion edit. Such patches
        // skip the scope and root-cause checks below, and they are accepted without simulation.
        var isScaffoldCreateModify = !File.Exists(absoluteTargetPath) &&
            (CanonicalIntentClassifier.IsScaffoldIntentKind(intent.CanonicalEnvelope?.Intent.Kind)
             || intent.IsNewFileCreation
             || IsNewFileCreateModify(intent, modifyResult, targetPath));
        // Discovered files are normalized and blanks are dropped. An empty scope means no scope
        // restriction is applied.
        var scope = intent.DiscoveredFiles
            .Where(static p => !string.IsNullOrWhiteSpace(p))
            .Select(NormalizePath)
            .Where(static p => !string.IsNullOrWhiteSpace(p))
            .Cast<string>()
            .ToArray();
        // Each scope entry is matched as a suffix of the target. For example, scope "Foo.cs"
        // accepts target "src/Foo.cs".
        if (!isScaffoldCreateModify && scope.Length > 0 && !scope.Any(path => PathLikeMatch(path, targetPath)))
        {
            return Fail(AgentFailureType.ScopeViolation, "Patch target path is outside approved scope.", ScopeRefusal.OutsideApprovedScope);
        }

        // Blank sites normalize to null, and OfType<string> removes them.
        var rootCauseSites = intent.RootCauseSites
            .Select(NormalizePath)
            .OfType<string>()
            .ToArray();
        if (!isScaffoldCreateModify && rootCauseSites.Length > 0 && !rootCauseSites.Any(site => RootCauseSiteResolver.RefersToSameFile(site, targetPath)))
        {
            return Fail(AgentFailureType.ScopeViolation, $"Patch targets {targetPath}, which is not where the investigation concluded the cause is ({string.Join(", ", rootCauseSites)}). Edit the concluded location instead.", ScopeRefusal.NotTheConcludedSite);
        }

        // Containment is checked after the scope checks. Unlike those checks, it also applies to
        // scaffold creates.
        if (!_workspacePathResolver.IsUnderWorkspaceRoot(absoluteTargetPath, _workspaceExecutionContextAccessor.CurrentWorkspaceRoot))
        {
            return Fail(AgentFailureType.ScopeViolation, "Patch target path is outside workspace root.", ScopeRefusal.OutsideWorkspaceRoot);
        }

        if (!File.Exists(absoluteTargetPath))
        {
            if (isScaffoldCreateModify)
            {
                return new LiveModifyPatchValidationResult
                {
                    IsValid = true,
                    FailureType = null,
                    Reason = null,
                    TargetPath = targetPath
                };
            }

            return Fail(AgentFailureType.PatchValidationFailed, "Target file does not exist: " + targetPath);
        }

        // The original text is read from disk here. Every later check compares this against the
        // simulated result, and the file itself is left unchanged.
        var before = File.ReadAllText(absoluteTargetPath);
        var simulation = Simulate(before, modifyResult.Edits, targetPath);
        if (!simulation.Succeeded)
        {
            // An unresolved search block is reported as ContextMismatch, which separates stale
            // search text from every other simulation failure.
            if (simulation.FailureKind == SimulationFailureKind.SearchNotResolved)
            {
                return Fail(AgentFailureType.ContextMismatch, simulation.Reason ?? "The previous search block was not found in the current file.");
            }

            return Fail(AgentFailureType.PatchValidationFailed, simulation.Reason ?? "Could not simulate patch.");
        }

        var after = simulation.UpdatedContent!;
        // The extension check is case-insensitive, so ".CS" files are checked too.
        if (targetPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
        {
            // The brace scan runs before parsing, so an imbalance is reported with its own message
            // instead of a parser diagnostic.
            if (HasUnmatchedBraces(after))
            {
                return Fail(AgentFailureType.PatchValidationFailed, "Patch introduces unmatched braces.");
            }

            var tree = CSharpSyntaxTree.ParseText(after);
            // Only error-severity diagnostics count, and only the first message is reported.
            var diagnostics = tree.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToArray();
            if (diagnostics.Length > 0)
            {
                return Fail(AgentFailureType.PatchValidationFailed, "Patched C# is invalid: " + diagnostics[0].GetMessage());
            }

            if (IntroducesILoggerWithoutUsage(before, after))
            {
                return Fail(AgentFailureType.PatchValidationFailed, "ILogger field/constructor was added without LogInformation/LogWarning/LogError usage.");
            }

            if (IntroducesConstructorInjectionIntoStaticOnlyClass(before, after))
            {
                return Fail(AgentFailureType.PatchValidationFailed, "Constructor injection into a static-only class requires call-site updates.");
            }
        }

        // The changed-file list is just the target. When scope is empty, the target stands in as
        // the approved list, so the detector's approved-file check passes.
        var noOp = _noOpPatchDetector.Detect(
            intent.Objective,
            before,
            after,
            new[] { targetPath },
            scope.Length > 0 ? scope : new[] { targetPath });
        if (noOp is not null)
        {
            return Fail(noOp.FailureType, noOp.Reason);
        }

        var semanticFailure = _semanticPatchVerifier.Verify(
            intent.Objective,
            targetPath,
            before,
            after,
            new[] { targetPath },
            scope.Length > 0 ? scope : new[] { targetPath });
        if (semanticFailure is not null)
        {
            return Fail(semanticFailure.FailureType, semanticFailure.Reason);
        }

        return new LiveModifyPatchValidationResult
        {
            IsValid = true,
            FailureType = null,
            Reason = null,
            TargetPath = targetPath
        };
    }

    /// <summary>
    /// Returns true only for exactly one edit with an empty search, a non-blank replace, and a path
    /// equal to the target, ignoring case. It also requires that no relevant section with content
    /// exists for that path.
    /// </summary>
    private static bool IsNewFileCreateModify(AgentIntent intent, ModifyResult modifyResult, string targetPath)
    {
        if (modifyResult.Edits is not { Count: 1 })
        {
            return false;
        }

        var edit = modifyResult.Edits[0];
        if (!string.IsNullOrWhiteSpace(edit.Search) ||
            string.IsNullOrWhiteSpace(edit.Replace) ||
            !string.Equals(NormalizePath(edit.TargetPath), NormalizePath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !intent.RelevantSections.Any(section =>
            !string.IsNullOrWhiteSpace(section.Content) &&
            string.Equals(NormalizePath(section.Path), NormalizePath(targetPath), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This is a purely textual test on the generic "ILogger&lt;" form. For example, adding
    /// "ILogger&lt;Foo&gt; _logger" with no ".LogError(" or similar call returns true, while a file
    /// that already contained "ILogger&lt;" is never flagged.
    /// </summary>
    private static bool IntroducesILoggerWithoutUsage(string before, string after)
    {
        var hasILoggerInAfter = after.Contains("ILogger<", StringComparison.Ordinal);
        var hasILoggerInBefore = before.Contains("ILogger<", StringComparison.Ordinal);
        if (!hasILoggerInAfter || hasILoggerInBefore)
        {
            return false;
        }

        var hasLogCall = LoggerCallTokens.Any(token => after.Contains(token, StringComparison.Ordinal));
        return !hasLogCall;
    }

    /// <summary>
    /// Only the first class declaration in document order is compared in each tree. The method
    /// returns true when that class was static-only before and gains its first constructor after
    /// the patch.
    /// </summary>
    private static bool IntroducesConstructorInjectionIntoStaticOnlyClass(string before, string after)
    {
        var beforeTree = CSharpSyntaxTree.ParseText(before);
        var afterTree = CSharpSyntaxTree.ParseText(after);
        var beforeRoot = beforeTree.GetRoot();
        var afterRoot = afterTree.GetRoot();

        var beforeClass = beforeRoot.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        var afterClass = afterRoot.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (beforeClass is null || afterClass is null)
        {
            return false;
        }

        var isStaticOnly = IsStaticOnlyClass(beforeClass);
        var introducesConstructor = afterClass.Members.OfType<ConstructorDeclarationSyntax>().Any()
                                    && !beforeClass.Members.OfType<ConstructorDeclarationSyntax>().Any();

        return isStaticOnly && introducesConstructor;
    }

    /// <summary>
    /// A class is static-only when it has no constructors and every member carries the static
    /// modifier. A class with no members returns false.
    /// </summary>
    private static bool IsStaticOnlyClass(ClassDeclarationSyntax classSyntax)
    {
        foreach (var member in classSyntax.Members)
        {
            if (member is ConstructorDeclarationSyntax)
            {
                return false;
            }

            if (!member.Modifiers.Any(m => m.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.StaticKeyword)))
            {
                return false;
            }
        }

        return classSyntax.Members.Count > 0;
    }

    /// <summary>
    /// Counts braces outside double-quoted strings. Braces in comments or character literals are
    /// still counted. For example, "{ \"}\" }" goes to depth 1, skips the quoted brace, and returns
    /// to 0, so the result is false.
    /// </summary>
    private static bool HasUnmatchedBraces(string content)
    {
        var depth = 0;
        var inString = false;
        var escaped = false;

        foreach (var ch in content)
        {
            if (inString)
            {
                // The character after a backslash is consumed, so \" does not end the string.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (ch == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (ch == '"')
            {
                inString = true;
                continue;
            }

            if (ch == '{')
            {
                depth++;
                continue;
            }

            if (ch == '}')
            {
                depth--;
                // A closing brace with no open brace fails immediately, even if later braces would
                // rebalance the count.
                if (depth < 0)
                {
                    return true;
                }
            }
        }

        // The text also fails when it ends inside an unterminated string.
        return depth != 0 || inString;
    }

    /// <summary>
    /// Edits apply in sequence to the running text, so each search sees the output of the earlier
    /// edits. Each search must be resolved by SearchBlockMatcher.TryFindSingle. An empty search or
    /// a null replace fails the whole simulation.
    /// </summary>
    private static SimulationResult Simulate(
        string before,
        IReadOnlyList<ModifyEdit> edits,
        string? targetPath = null)
    {
        var normalized = NormalizeLineEndings(before ?? string.Empty);
        foreach (var edit in edits)
        {
            if (string.IsNullOrWhiteSpace(edit.Search) || edit.Replace is null)
            {
                return SimulationResult.Fail("Edit must include search and replace.");
            }

            var search = NormalizeLineEndings(edit.Search);
            var replace = NormalizeLineEndings(edit.Replace);
            if (!SearchBlockMatcher.TryFindSingle(normalized, search, out var match, out var outcome))
            {
                return SimulationResult.Fail(
                    $"{SearchBlockMatcher.DescribeUnresolved(targetPath ?? edit.TargetPath, normalized, search)} "
                    + $"searchLines={CountLines(search)} searchChars={search.Length}",
                    SimulationFailureKind.SearchNotResolved);
            }

            // The matched span is spliced out using the match indices on the LF-normalized text.
            normalized = normalized[..match.StartIndex] + replace + normalized[match.EndIndex..];
        }

        return SimulationResult.Ok(RestoreOriginalLineEndings(normalized, before ?? string.Empty));
    }

    /// <summary>
    /// CRLF is replaced first, so "\r\n" becomes one "\n" rather than two.
    /// </summary>
    private static string NormalizeLineEndings(string value) =>
        (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);

    private static string RestoreOriginalLineEndings(string normalizedContent, string originalContent)
    {
        // If any CRLF is present in the original, every LF in the result becomes CRLF. Mixed
        // endings therefore come out uniform.
        return (originalContent ?? string.Empty).Contains("\r\n", StringComparison.Ordinal)
            ? normalizedContent.Replace("\n", "\r\n", StringComparison.Ordinal)
            : normalizedContent;
    }

    /// <summary>
    /// The count is the number of newlines plus one. For example, "a\nb" gives 2, and "a\n" also
    /// gives 2.
    /// </summary>
    private static int CountLines(string? value)
    {
        return string.IsNullOrEmpty(value)
            ? 0
            : NormalizeLineEndings(value).Split('\n').Length;
    }

    /// <summary>
    /// Blank input yields null, which the callers use to drop entries or fall through to the next
    /// path.
    /// </summary>
    private static string? NormalizePath(string? path) => string.IsNullOrWhiteSpace(path) ? null : path.Replace('\\', '/').Trim();


    /// <summary>
    /// Matches when the right path equals the left or ends with it at a path segment boundary,
    /// so "src/Foo.cs" matches "Foo.cs".
    /// </summary>
    private static bool PathLikeMatch(string left, string right)
    {
        var normalizedLeft = NormalizePath(left) ?? string.Empty;
        var normalizedRight = NormalizePath(right) ?? string.Empty;
        // The "/" prefix enforces a segment boundary. Scope "Bar/Foo.cs" does not match
        // "src/XBar/Foo.cs", and only left can be the suffix.
        return normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase)
               || normalizedRight.EndsWith("/" + normalizedLeft, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refusal stays None except for the three scope failures.
    /// </summary>
    private static LiveModifyPatchValidationResult Fail(AgentFailureType type, string reason, ScopeRefusal refusal = ScopeRefusal.None) =>
        new()
        {
            IsValid = false,
            FailureType = type,
            Reason = reason,
            Refusal = refusal
        };

    /// <summary>
    /// UpdatedContent is non-null exactly when Succeeded is true, which Validate relies on when it
    /// reads the content.
    /// </summary>
    private sealed record SimulationResult(bool Succeeded, string? UpdatedContent, string? Reason, SimulationFailureKind FailureKind)
    {
        public static SimulationResult Ok(string updated) => new(true, updated, null, SimulationFailureKind.None);
        public static SimulationResult Fail(string reason, SimulationFailureKind failureKind = SimulationFailureKind.Generic) =>
            new(false, null, reason, failureKind);
    }

    /// <summary>
    /// Validate maps SearchNotResolved to ContextMismatch, and maps Generic to
    /// PatchValidationFailed.
    /// </summary>
    private enum SimulationFailureKind
    {
        None = 0,
        Generic = 1,
        SearchNotResolved = 2
    }
}

/// <summary>
/// On success FailureType and Reason are null. On failure TargetPath is unset, and Refusal is None
/// unless a scope check refused.
/// </summary>
public sealed class LiveModifyPatchValidationResult
{
    public bool IsValid { get; init; }
    public AgentFailureType? FailureType { get; init; }
    public string? Reason { get; init; }
    public string? TargetPath { get; init; }
    public ScopeRefusal Refusal { get; init; }
}
