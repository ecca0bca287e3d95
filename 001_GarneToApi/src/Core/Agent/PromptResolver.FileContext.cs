/*
 * Builds the file-context parts of an agent prompt from an AgentIntent. It picks the section that
 * stands for the current target, either a selected method, a selected line near a root cause, or
 * the file itself. It pads modify snippets into windows and lists the current and related files,
 * keeping the symbols that match words from the objective. It also parses the target content with
 * Roslyn to get its namespace, class, method signatures and usings. ResolveCurrentPath is the
 * shared anchor: most builders call it first and compare other paths against its normalized
 * result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    /// <summary>
    /// Takes the first compact modify section and returns it only when its content differs from the
    /// target section's content, so the prompt never carries the same text twice. It returns null
    /// when no compact section exists or the two texts match.
    /// </summary>
    private static object? BuildModifySurroundingContextPayload(
        AgentIntent intent,
        CodeContextSection targetSection)
    {
        var compactSection = BuildModifyPromptSections(intent)
            .FirstOrDefault();
        if (compactSection is null)
        {
            return null;
        }

        var targetContent = NormalizeLineEndings(targetSection.Content);
        var compactContent = NormalizeLineEndings(compactSection.Content);
        // Both sides were normalized first, so a CRLF versus LF difference alone does not count as
        // new context.
        if (string.Equals(targetContent, compactContent, StringComparison.Ordinal))
        {
            return null;
        }

        return new Dictionary<string, object?>
        {
            ["path"] = compactSection.Path,
            ["startLine"] = compactSection.StartLine,
            ["endLine"] = compactSection.EndLine,
            ["content"] = Trim(compactSection.Content, ModifySnippetCharLimit, true)
        };
    }

    private static CodeContextSection CreateCompactModifySection(
        CodeContextSection sourceSection,
        CodeContextSection? fileSection,
        string normalizedTargetPath)
    {
        if (sourceSection.StartLine.HasValue &&
            sourceSection.EndLine.HasValue &&
            fileSection is not null)
        {
            var paddedStartLine = Math.Max(
                fileSection.StartLine ?? 1,
                sourceSection.StartLine.Value - ModifyContextPaddingLines);
            var paddedEndLine = sourceSection.EndLine.Value + ModifyContextPaddingLines;
            var paddedContent = ExtractSectionWindow(fileSection, paddedStartLine, paddedEndLine);
            if (!string.IsNullOrWhiteSpace(paddedContent))
            {
                return new CodeContextSection
                {
                    Path = normalizedTargetPath,
                    Purpose = sourceSection.Purpose,
                    StartLine = paddedStartLine,
                    EndLine = paddedStartLine + CountLines(paddedContent) - 1,
                    Content = Trim(paddedContent, ModifySnippetCharLimit, true),
                    Members = sourceSection.Members
                };
            }
        }
    
        // This fallback covers a source without line numbers, a missing file section, or an empty
        // window. The source section is kept as it is, with only its content trimmed.
        return new CodeContextSection
        {
            Path = normalizedTargetPath,
            Purpose = sourceSection.Purpose,
            StartLine = sourceSection.StartLine,
            EndLine = sourceSection.EndLine,
            Content = Trim(sourceSection.Content, ModifySnippetCharLimit, true),
            Members = sourceSection.Members
        };
    }

    /// <summary>
    /// Maps absolute line numbers to array indices relative to the section's StartLine, which
    /// defaults to 1. For example, with a section starting at 10 and a request for 12–15,
    /// startIndex is 2 and the length is 4. The result is empty for blank content, a start past the
    /// last line, or an end before the start.
    /// </summary>
    private static string? ExtractSectionWindow(CodeContextSection section, int startLine, int endLine)
    {
        if (string.IsNullOrWhiteSpace(section.Content))
        {
            return string.Empty;
        }

        var sectionStartLine = section.StartLine ?? 1;
        // Converting CRLF first keeps a trailing '\r' off each line after the split on '\n'.
        var lines = section.Content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
        var startIndex = Math.Max(0, startLine - sectionStartLine);
        var requestedLength = Math.Max(0, endLine - startLine + 1);
        if (startIndex >= lines.Length || requestedLength == 0)
        {
            return string.Empty;
        }

        return string.Join("\n", lines.Skip(startIndex).Take(Math.Min(requestedLength, lines.Length - startIndex)));
    }

    /// <summary>
    /// Returns at most three file entries, with the current file first when a path resolves and
    /// related files from discovery after it. Discovery is asked for six candidates.
    /// </summary>
    private object[] BuildContextFilesPayload(AgentIntent intent, TaskType taskType)
    {
        var currentPath = ResolveCurrentPath(intent);
        var repositorySnapshot = _repositoryIndexService.GetSnapshot();
        var promptTokens = ExtractContextTokens(intent.Objective);
        // This entry can be null when the snapshot has no file at the path. Then fileType is null
        // and the symbol lookup falls back to other sources.
        var currentEntry = currentPath is null
            ? null
            : repositorySnapshot.Files.FirstOrDefault(file =>
                string.Equals(NormalizePath(file.Path), NormalizePath(currentPath), StringComparison.OrdinalIgnoreCase));

        var files = new List<Dictionary<string, object?>>();
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            var currentSymbols = BuildCurrentFileSymbols(intent, taskType, currentEntry, promptTokens);
            files.Add(
                new Dictionary<string, object?>
                {
                    ["role"] = "current_file",
                    ["path"] = currentPath,
                    ["fileType"] = currentEntry?.FileType,
                    ["symbols"] = currentSymbols
                });
        }

        // A plan-step intent gets only the current-file entry, or an empty array when no current
        // path resolved.
        if (IsDirectStepExecutionIntent(intent))
        {
            return files.Take(1).Select(file => (object)file).ToArray();
        }

        var discovery = _fileDiscoveryService.Discover(intent.Objective, 6);
        foreach (var file in discovery.Files)
        {
            // currentPath is already normalized by ResolveCurrentPath, so only the discovered path
            // needs normalizing here.
            if (!string.IsNullOrWhiteSpace(currentPath) &&
                string.Equals(NormalizePath(file.Path), currentPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A non-empty DiscoveredFiles list limits related files to those paths. An empty list
            // applies no limit.
            if (intent.DiscoveredFiles.Count > 0 &&
                !intent.DiscoveredFiles.Any(path =>
                    string.Equals(NormalizePath(path), NormalizePath(file.Path), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            files.Add(new Dictionary<string, object?>
            {
                ["role"] = "related_file",
                ["path"] = file.Path,
                ["fileType"] = file.FileType,
                ["symbols"] = file.MatchedSymbols.Take(6).ToArray()
            });

            // The count includes the current-file entry, so at most two related files are added
            // when a current file exists and three when none does.
            if (files.Count >= 3)
            {
                break;
            }
        }

        return files.Take(3).Select(file => (object)file).ToArray();
    }

    private static bool IsDirectStepExecutionIntent(AgentIntent intent)
        => intent.RelevantSections.Any(section =>
            string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tries three sources in order. First come member names from relevant sections, then, for
    /// Modify tasks only, names from the symbol catalog, then the repository index symbols. Each
    /// source is filtered by the prompt tokens and capped at eight.
    /// </summary>
    private string[] BuildCurrentFileSymbols(
        AgentIntent intent,
        TaskType taskType,
        RepositoryIndexFileEntry? currentEntry,
        IReadOnlyList<string> promptTokens)
    {
        var hydratedSymbols = intent.RelevantSections
            .Where(section => section.Members.Count > 0)
            .SelectMany(section => section.Members)
            .Select(member => member.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no prompt tokens, the filter passes every non-blank name. In that case this first
        // source wins whenever any section lists members.
        var filteredHydratedSymbols = FilterRelevantSymbols(hydratedSymbols, promptTokens);
        if (filteredHydratedSymbols.Length > 0)
        {
            return filteredHydratedSymbols.Take(8).ToArray();
        }

        if (taskType == TaskType.Modify)
        {
            var methodCatalog = BuildSymbolCatalogPayload(intent)
                .Select(symbol => symbol.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var filteredMethodCatalog = FilterRelevantSymbols(methodCatalog, promptTokens);
            if (filteredMethodCatalog.Length > 0)
            {
                return filteredMethodCatalog.Take(8).ToArray();
            }
        }

        var repositorySymbols = currentEntry?.Symbols ?? Array.Empty<string>();
        var filteredRepositorySymbols = FilterRelevantSymbols(repositorySymbols, promptTokens);
        // If no index symbol matches the objective, the first four unfiltered symbols are returned
        // so the entry is not left empty.
        if (filteredRepositorySymbols.Length == 0)
        {
            return repositorySymbols.Take(4).ToArray();
        }

        return filteredRepositorySymbols.Take(8).ToArray();
    }

    /// <summary>
    /// Keeps the symbols whose normalized form contains any prompt token as a substring,
    /// case-insensitively, with duplicates removed. For example, "Get_UserById" becomes
    /// "getuserbyid" and matches the token "user".
    /// </summary>
    private static string[] FilterRelevantSymbols(IEnumerable<string> symbols, IReadOnlyList<string> promptTokens)
    {
        if (promptTokens.Count == 0)
        {
            return symbols
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        return symbols
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
            .Where(symbol =>
            {
                var normalized = NormalizeToken(symbol);
                return promptTokens.Any(token => normalized.Contains(token, StringComparison.OrdinalIgnoreCase));
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lowercases the objective and keeps runs of letters, digits and underscores that are two or
    /// more characters long and not stop words. It adds singular forms, then removes duplicates.
    /// For example, "fix categories", if neither word is a stop word, yields "fix", "categories"
    /// and "category".
    /// </summary>
    private static IReadOnlyList<string> ExtractContextTokens(string objective)
        => Regex.Matches(objective.ToLowerInvariant(), @"[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Where(token => !ContextStopWords.Contains(token))
            .SelectMany(token => ExpandContextToken(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The "ies" rule stops the sequence early, so "categories" yields "category" but not
    /// "categorie". Otherwise a trailing "s" is dropped from words longer than three characters, so
    /// "tests" gives "test" but "bus" stays as it is.
    /// </summary>
    private static IEnumerable<string> ExpandContextToken(string token)
    {
        yield return token;
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 3)
        {
            yield return $"{token[..^3]}y";
            yield break;
        }

        if (token.Length > 3 && token.EndsWith("s", StringComparison.OrdinalIgnoreCase))
        {
            yield return token[..^1];
        }
    }

    /// <summary>
    /// Removes every non-alphanumeric character, underscores and dots included, before lowercasing.
    /// A null input gives an empty string.
    /// </summary>
    private static string NormalizeToken(string value)
        => Regex.Replace(value ?? string.Empty, "[^a-zA-Z0-9]+", string.Empty).ToLowerInvariant();

    /// <summary>
    /// A broad contract applies only when the classifier sees several members and the intent is not
    /// pinned to a single member.
    /// </summary>
    private bool ShouldUseBroadModifyContract(AgentIntent intent)
        => ModifyScopeClassifier.IsBroadMultiMemberIntent(intent) && !IsMemberScopedExecutionIntent(intent);

    /// <summary>
    /// The intent counts as member-scoped when the objective carries the member marker text. It
    /// also counts when, after plan instructions and the repository map are excluded, exactly one
    /// section with content remains and that section is selected_code.
    /// </summary>
    private static bool IsMemberScopedExecutionIntent(AgentIntent intent)
    {
        if (!string.IsNullOrWhiteSpace(intent.Objective) &&
            intent.Objective.Contains("Execute only for member:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var candidateSections = intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section => !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return candidateSections.Length == 1 &&
               string.Equals(candidateSections[0].Purpose, "selected_code", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-null TargetPath wins even when it is blank, in which case the result is null.
    /// Otherwise the first section with a non-blank path is used.
    /// </summary>
    private static string? ResolveCurrentPath(AgentIntent intent)
    {
        var preferredPath = intent.TargetPath ?? intent.RelevantSections
            .FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path;
        return string.IsNullOrWhiteSpace(preferredPath) ? null : NormalizePath(preferredPath);
    }

    private static string NormalizePath(string path)
        => path.Replace('\\', '/').Trim();

    private static string? ResolveCurrentFileContext(AgentIntent intent)
        => ResolveCurrentTargetSection(intent)?.Content;

    /// <summary>
    /// Chooses the section for the current path by priority. A selected_method comes first. Next is
    /// the earliest selected_line that contains a root-cause line for this path, or any
    /// selected_line when no cause lines exist. Last is the file section.
    /// </summary>
    private static CodeContextSection? ResolveCurrentTargetSection(AgentIntent intent)
    {
        var targetPath = ResolveCurrentPath(intent);
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        var sectionsForPath = intent.RelevantSections
            .Where(section => string.Equals(NormalizePath(section.Path), targetPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var descriptorSection = sectionsForPath
            .FirstOrDefault(section => string.Equals(section.Purpose, "selected_method", StringComparison.OrdinalIgnoreCase));
        if (descriptorSection is not null)
        {
            return descriptorSection;
        }

        var causeLines = intent.RootCauseLines
            .Where(line => string.Equals(NormalizePath(line.Path), targetPath, StringComparison.OrdinalIgnoreCase))
            .Select(line => line.Line)
            .ToArray();

        var bestLineSection = sectionsForPath
            .Where(section => string.Equals(section.Purpose, "selected_line", StringComparison.OrdinalIgnoreCase))
            .Where(section => causeLines.Length == 0 ||
                causeLines.Any(line => section.StartLine <= line && line <= section.EndLine))
            .OrderBy(section => section.StartLine ?? int.MaxValue)
            .FirstOrDefault();
        if (bestLineSection is not null)
        {
            return bestLineSection;
        }

        return ResolveFileSection(sectionsForPath, targetPath);
    }

    private static Dictionary<string, object?> BuildCurrentFileFactsPayload(AgentIntent intent)
    {
        var targetPath = ResolveCurrentPath(intent);
        var targetContent = ResolveCurrentFileContext(intent);
        if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(targetContent))
        {
            return new Dictionary<string, object?>();
        }

        // Roslyn still builds a tree from a fragment with syntax errors, so a partial snippet
        // yields whatever declarations it can parse.
        var tree = CSharpSyntaxTree.ParseText(targetContent);
        var root = tree.GetCompilationUnitRoot();
        // Only the first namespace and the first class found are reported, even if the content has
        // more.
        var namespaceName = root.DescendantNodes()
            .OfType<BaseNamespaceDeclarationSyntax>()
            .FirstOrDefault()
            ?.Name.ToString() ?? string.Empty;
        var classDeclaration = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        // Each signature has its body removed, its whitespace normalized and its trailing ';'
        // trimmed. The list is capped by ModifyContextPaddingLines, so method_count reports the
        // capped length.
        var methods = root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .Select(method => method.WithBody(null)
                .WithExpressionBody(null)
                .NormalizeWhitespace("    ")
                .ToString()
                .TrimEnd(';'))
            .Distinct(StringComparer.Ordinal)
            .Take(ModifyContextPaddingLines)
            .ToArray();
        // root.Usings holds only compilation-unit-level directives, so usings declared inside a
        // namespace block are not listed.
        var existingUsings = root.Usings
            .Select(usingDirective => usingDirective.Name?.ToString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.Ordinal)
            .Take(ModifyDiagnosticsMaxItems)
            .ToArray();

        return new Dictionary<string, object?>
        {
            ["targetPath"] = targetPath,
            ["namespace"] = namespaceName,
            ["class"] = classDeclaration?.Identifier.ValueText ?? string.Empty,
            ["methods"] = methods,
            ["existing_usings"] = existingUsings,
            ["method_count"] = methods.Length
        };
    }

    /// <summary>
    /// Returns the first method signature in the content, shaped the same way as the facts payload,
    /// or null when the content is blank or has no method.
    /// </summary>
    private static string? ResolveCurrentMethodShape(string? currentFileContext)
    {
        if (string.IsNullOrWhiteSpace(currentFileContext))
        {
            return null;
        }

        var tree = CSharpSyntaxTree.ParseText(currentFileContext);
        var root = tree.GetCompilationUnitRoot();
        var methodDeclaration = root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .Select(method => method.WithBody(null)
                .WithExpressionBody(null)
                .NormalizeWhitespace("    ")
                .ToString()
                .TrimEnd(';'))
            .FirstOrDefault(signature => !string.IsNullOrWhiteSpace(signature));

        return methodDeclaration;
    }

    /// <summary>
    /// Lists identifiers that appear in the previous response but not in the current context,
    /// keeping only meaningful ones and capping the count. Matching is case-sensitive, so a change
    /// of case counts as a new symbol.
    /// </summary>
    private static string[] ExtractOutOfContextSymbols(string? previousResponse, string currentFileContext)
    {
        if (string.IsNullOrWhiteSpace(previousResponse) || string.IsNullOrWhiteSpace(currentFileContext))
        {
            return Array.Empty<string>();
        }

        var currentSymbols = ExtractSymbolSet(currentFileContext);
        var responseSymbols = ExtractSymbolSet(previousResponse);
        return responseSymbols
            .Where(symbol => !currentSymbols.Contains(symbol))
            .Where(LooksLikeMeaningfulSymbol)
            .Distinct(StringComparer.Ordinal)
            .Take(ModifyContextPaddingLines)
            .ToArray();
    }

    /// <summary>
    /// Dotted names such as "Foo.Bar" match as one token, so "Foo.Bar" in a response is not covered
    /// by "Foo" in the context.
    /// </summary>
    private static HashSet<string> ExtractSymbolSet(string content)
        => Regex.Matches(content, @"\b[A-Za-z_][A-Za-z0-9_\.]*\b")
            .Select(match => match.Value)
            .Where(LooksLikeMeaningfulSymbol)
            .ToHashSet(StringComparer.Ordinal);
}
