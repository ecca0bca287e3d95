/*
 * Turns an incoming AgentRequest into an AgentIntent by cleaning the input text and passing the
 * optional IDE action, code sections and diagnostics through their own sanitizers. Text fields are
 * trimmed, backslashes in paths become forward slashes, and each string or collection is cut to
 * the limits declared as constants. When the request gives no target path, the prompt is scanned
 * for a file the user asked to create, so the intent carries an inferred output path instead.
 * Invalid or empty pieces become null or empty arrays rather than errors; the one explicit error
 * is a blank input.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class IntentParser : IIntentParser
{
    /// <summary>
    /// At most four non-blank sections are kept; plain tasks get 1400 characters per section, while
    /// Modify and Plan tasks get 12000 with whitespace kept.
    /// </summary>
    private const int MaxSections = 4;
    private const int MaxSectionChars = 1400;
    private const int MaxPlanSectionChars = 12000;
    private const int MaxModifySectionChars = 12000;
    private const int MaxDiagnostics = 160;
    private const int MaxDiagnosticMessageChars = 400;
    private const int MaxDiagnosticCodeChars = 64;
    private const int MaxIdeActionIdChars = 96;
    private const int MaxIdeActionTitleChars = 180;
    private const int MaxIdeActionSourceChars = 48;
    private const int MaxIdeSymbolNameChars = 180;
    private const int MaxIdeSymbolKindChars = 64;
    private const int MaxIdeSelectionContentChars = 1200;
    /// <summary>
    /// Matches phrasing such as "new file named 'notes.md'" and captures notes.md. The path must
    /// contain a dot followed by an extension, and surrounding quotes are not captured.
    /// </summary>
    private static readonly Regex NamedFileRegex = new(
        @"\b(?:new\s+)?file\s+(?:named|called)\s*[""']?(?<path>[A-Za-z0-9_./\\-]+\.[A-Za-z0-9_][A-Za-z0-9_.-]*)[""']?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-word verbs that must appear somewhere in the prompt before bare file-like tokens are
    /// considered as an output path.
    /// </summary>
    private static readonly Regex CreateWriteVerbRegex = new(
        @"\b(create|write|save|generate|produce|output|document)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures any run of path characters with a dot and an extension, so library names such as
    /// express.js and strings like 1.2 also match and are filtered afterwards.
    /// </summary>
    private static readonly Regex FileTokenRegex = new(
        @"(?<path>[A-Za-z0-9_./\\-]+\.[A-Za-z0-9_][A-Za-z0-9_.-]*)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Library names that look like file names; IsFrameworkBrandToken excludes them only when they
    /// appear without a slash.
    /// </summary>
    private static readonly HashSet<string> FrameworkBrandTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "express.js", "node.js", "nodejs.js", "react.js", "vue.js", "angular.js", "next.js", "nuxt.js",
        "nest.js", "ember.js", "backbone.js", "meteor.js", "svelte.js", "solid.js", "preact.js",
        "three.js", "d3.js", "chart.js", "jquery.js", "knockout.js", "underscore.js", "moment.js",
        "alpine.js", "vite.js", "webpack.js",
    };

    public AgentIntent Parse(AgentRequest request)
    {
        // The blank check runs on the cleaned text, so it rejects whatever Clean reduces to empty
        // or whitespace.
        var normalizedInput = ObjectiveSanitizer.Clean(request.Input);
        if (string.IsNullOrWhiteSpace(normalizedInput))
        {
            throw new ArgumentException("Input is required.", nameof(request));
        }

        // A blank original input falls back to the cleaned objective; ResolveOutputPath receives
        // the cleaned original and applies the same fallback itself.
        var originalInput = ObjectiveSanitizer.Clean(request.OriginalInput);

        return new AgentIntent
        {
            SessionId = string.IsNullOrWhiteSpace(request.SessionId) ? null : request.SessionId.Trim(),
            Objective = normalizedInput,
            OriginalInput = string.IsNullOrWhiteSpace(originalInput) ? normalizedInput : originalInput,
            TargetPath = NormalizeTargetPath(request.TargetPath),
            OutputPath = ResolveOutputPath(request.TargetPath, normalizedInput, originalInput),
            IdeAction = SanitizeIdeAction(request.Context?.IdeAction),
            RelevantSections = SanitizeSections(request.RelevantSections, request.TaskType),
            Diagnostics = SanitizeDiagnostics(request.Diagnostics),
            UseLocal = request.UseLocal,
            HighRiskApprovalGranted = request.SafetyApproval?.HighRiskApproved ?? false
        };
    }

    /// <summary>
    /// An explicit target path wins: when one is given, nothing is inferred and null is returned,
    /// so Parse never sets both TargetPath and OutputPath.
    /// </summary>
    private static string? ResolveOutputPath(
        string? requestTargetPath,
        string normalizedInput,
        string normalizedOriginalInput)
    {
        var normalizedTarget = NormalizeTargetPath(requestTargetPath);
        if (!string.IsNullOrWhiteSpace(normalizedTarget))
        {
            return null;
        }

        // The original input is scanned when present, the cleaned objective otherwise.
        var promptText = string.IsNullOrWhiteSpace(normalizedOriginalInput) ? normalizedInput : normalizedOriginalInput;
        return InferWorkspaceRootTargetPath(promptText);
    }

    /// <summary>
    /// Returns null for null or whitespace-only paths, otherwise the trimmed path with backslashes
    /// turned into forward slashes, e.g. " src\app.cs " becomes "src/app.cs".
    /// </summary>
    private static string? NormalizeTargetPath(string? path)
    {
        var trimmed = path?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return null;
        }

        return trimmed.Replace('\\', '/');
    }

    /// <summary>
    /// Two passes: a "file named/called X" phrase is returned at once without needing a verb;
    /// otherwise a create or write style verb must be present before bare file-like tokens are
    /// ranked.
    /// </summary>
    private static string? InferWorkspaceRootTargetPath(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        var namedFileMatch = NamedFileRegex.Match(prompt);
        if (namedFileMatch.Success)
        {
            return NormalizeInferredTargetPath(namedFileMatch.Groups["path"].Value);
        }

        if (!CreateWriteVerbRegex.IsMatch(prompt))
        {
            return null;
        }

        // Tokens are normalized, and blanks and bare framework names are removed; order of
        // appearance is kept, so FirstOrDefault below picks the earliest match.
        var candidates = FileTokenRegex.Matches(prompt)
            .Select(static match => match.Groups["path"].Value)
            .Select(NormalizeInferredTargetPath)
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Where(static path => !IsFrameworkBrandToken(path!))
            .Cast<string>()
            .ToArray();

        // Prefers the first candidate that contains a slash and that
        // FilePathTokens.HasFileExtension accepts, then the first accepted one anywhere. For
        // "write a server with express.js into src/server.ts", express.js was already removed and
        // src/server.ts is returned.
        var bestCandidate = candidates.FirstOrDefault(static path => path.Contains('/') && FilePathTokens.HasFileExtension(path))
            ?? candidates.FirstOrDefault(static path => FilePathTokens.HasFileExtension(path));
        if (!string.IsNullOrWhiteSpace(bestCandidate))
        {
            return bestCandidate;
        }

        return null;
    }

    /// <summary>
    /// A slash means the token is a path, so only a bare name like next.js is excluded and
    /// lib/next.js is kept.
    /// </summary>
    private static bool IsFrameworkBrandToken(string path)
    {
        return !path.Contains('/', StringComparison.Ordinal) && FrameworkBrandTokens.Contains(path);
    }

    /// <summary>
    /// Strips trailing sentence punctuation and a leading "./", so "./src/app.ts." becomes
    /// "src/app.ts". A result left blank becomes null and is filtered out by the caller.
    /// </summary>
    private static string? NormalizeInferredTargetPath(string? path)
    {
        var normalized = NormalizeTargetPath(path)?
            .Trim()
            .TrimEnd('.', ',', ';', ':', ')', ']', '}');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return normalized.StartsWith("./", StringComparison.Ordinal)
            ? normalized[2..]
            : normalized;
    }

    /// <summary>
    /// Copies each kept section field by field. Members lacking a name or kind are dropped, a
    /// missing signature falls back to the name, and a null member list becomes an empty array.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> SanitizeSections(
        IReadOnlyList<CodeContextSection>? sections,
        TaskType? taskType)
    {
        if (sections is null || sections.Count == 0)
        {
            return Array.Empty<CodeContextSection>();
        }

        var isModify = taskType == TaskType.Modify;
        var isPlan = taskType == TaskType.Plan;
        // Modify and Plan tasks keep up to 12000 characters with whitespace preserved; any other
        // task type, including null, gets 1400 characters after trimming.
        var maxChars = isModify ? MaxModifySectionChars : isPlan ? MaxPlanSectionChars : MaxSectionChars;

        // Blank sections are filtered before Take, so the four-section cap counts only sections
        // with content.
        return sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Take(MaxSections)
            .Select(section => new CodeContextSection
            {
                Path = string.IsNullOrWhiteSpace(section.Path)
                    ? null
                    : section.Path.Trim().Replace('\\', '/'),
                Purpose = string.IsNullOrWhiteSpace(section.Purpose)
                    ? null
                    : section.Purpose.Trim(),
                StartLine = section.StartLine,
                EndLine = section.EndLine,
                Members = section.Members?
                    .Where(member => !string.IsNullOrWhiteSpace(member.Name) &&
                        !string.IsNullOrWhiteSpace(member.Kind))
                    .Select(member => new CodeContextMember
                    {
                        Name = member.Name.Trim(),
                        Kind = member.Kind.Trim(),
                        Signature = string.IsNullOrWhiteSpace(member.Signature)
                            ? member.Name.Trim()
                            : member.Signature.Trim(),
                        ContainerName = string.IsNullOrWhiteSpace(member.ContainerName)
                            ? null
                            : member.ContainerName.Trim(),
                        StartLine = member.StartLine,
                        EndLine = member.EndLine
                    })
                    .ToArray() ?? Array.Empty<CodeContextMember>(),
                Content = TrimSection(section.Content, maxChars, isModify || isPlan)
            })
            .ToArray();
    }

    /// <summary>
    /// When whitespace is preserved, leading indentation and trailing newlines count toward the
    /// limit. A 2000-character section under a plain task keeps its first 1400 characters.
    /// </summary>
    private static string TrimSection(string content, int maxChars, bool preserveWhitespace)
    {
        var normalized = preserveWhitespace ? content : content.Trim();
        return normalized.Length <= maxChars ? normalized : normalized[..maxChars];
    }

    /// <summary>
    /// Filters twice, on raw values and again after normalization, because a path such as "\"
    /// normalizes to an empty string. Duplicates are removed with a case-insensitive key over all
    /// six fields before the 160 cap, so the cap counts distinct diagnostics.
    /// </summary>
    private static IReadOnlyList<WorkspaceDiagnostic> SanitizeDiagnostics(
        IReadOnlyList<WorkspaceDiagnostic>? diagnostics)
    {
        if (diagnostics is null || diagnostics.Count == 0)
        {
            return Array.Empty<WorkspaceDiagnostic>();
        }

        // Line and column below 1 are raised to 1, so a line of 0 becomes 1.
        return diagnostics
            .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File) &&
                !string.IsNullOrWhiteSpace(diagnostic.Message))
            .Select(diagnostic => new WorkspaceDiagnostic
            {
                File = NormalizeDiagnosticPath(diagnostic.File),
                Severity = NormalizeSeverity(diagnostic.Severity),
                Line = Math.Max(1, diagnostic.Line),
                Column = Math.Max(1, diagnostic.Column),
                Message = TrimMessage(diagnostic.Message),
                Code = TrimCode(diagnostic.Code)
            })
            .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File) &&
                !string.IsNullOrWhiteSpace(diagnostic.Message))
            .DistinctBy(diagnostic =>
                $"{diagnostic.File}|{diagnostic.Severity}|{diagnostic.Line}|{diagnostic.Column}|{diagnostic.Code}|{diagnostic.Message}",
                StringComparer.OrdinalIgnoreCase)
            .Take(MaxDiagnostics)
            .ToArray();
    }

    /// <summary>
    /// Leading slashes are removed after the slash conversion, so "\src\a.cs" becomes "src/a.cs".
    /// </summary>
    private static string NormalizeDiagnosticPath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Only "error" and "warning" survive, compared after trimming and lowercasing; null, "warn",
    /// "hint" and anything else map to "info".
    /// </summary>
    private static string NormalizeSeverity(string? severity)
    {
        return severity?.Trim().ToLowerInvariant() switch
        {
            "error" => "error",
            "warning" => "warning",
            _ => "info"
        };
    }

    private static string TrimMessage(string? message)
    {
        var normalized = (message ?? string.Empty).Trim();
        return normalized.Length <= MaxDiagnosticMessageChars
            ? normalized
            : normalized[..MaxDiagnosticMessageChars];
    }

    /// <summary>
    /// Blank codes become null; others are trimmed and cut to 64 characters.
    /// </summary>
    private static string? TrimCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var normalized = code.Trim();
        return normalized.Length <= MaxDiagnosticCodeChars
            ? normalized
            : normalized[..MaxDiagnosticCodeChars];
    }

    /// <summary>
    /// An action is kept only if it has both an ActionId and a Source after trimming, and only if
    /// it points at a selection, a symbol or a target path. Title is optional and may end up null.
    /// </summary>
    private static AgentIdeActionContext? SanitizeIdeAction(AgentIdeActionContext? ideAction)
    {
        if (ideAction is null)
        {
            return null;
        }

        var actionId = TrimField(ideAction.ActionId, MaxIdeActionIdChars);
        var source = TrimField(ideAction.Source, MaxIdeActionSourceChars);
        if (string.IsNullOrWhiteSpace(actionId) || string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        var targetPath = NormalizeTargetPath(ideAction.TargetPath);
        var selection = SanitizeIdeSelection(ideAction.Selection);
        var symbol = SanitizeIdeSymbol(ideAction.Symbol);
        // SanitizeIdeSelection returns non-null for any non-null selection, so a selection alone
        // satisfies this check even when its content is blank.
        if (selection is null && symbol is null && string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        return new AgentIdeActionContext
        {
            ActionId = actionId,
            Title = TrimField(ideAction.Title, MaxIdeActionTitleChars),
            Source = source,
            TargetPath = targetPath,
            Selection = selection,
            Symbol = symbol
        };
    }

    private static AgentIdeSelectionContext? SanitizeIdeSelection(AgentIdeSelectionContext? selection)
    {
        if (selection is null)
        {
            return null;
        }

        // Positions are raised to at least 1, and the end is kept from preceding the start. Start
        // 0:5 with end 0:2 becomes 1:5 to 1:5. On a later end line, a smaller end column is left
        // alone.
        var startLine = Math.Max(1, selection.StartLine);
        var startColumn = Math.Max(1, selection.StartColumn);
        var endLine = Math.Max(startLine, selection.EndLine);
        var endColumn = Math.Max(1, selection.EndColumn);
        if (endLine == startLine && endColumn < startColumn)
        {
            endColumn = startColumn;
        }

        // Blank content becomes null, but the selection itself is still returned.
        var content = TrimField(selection.Content, MaxIdeSelectionContentChars);
        return new AgentIdeSelectionContext
        {
            StartLine = startLine,
            StartColumn = startColumn,
            EndLine = endLine,
            EndColumn = endColumn,
            Content = string.IsNullOrWhiteSpace(content) ? null : content
        };
    }

    /// <summary>
    /// A symbol without a name or kind after trimming is dropped; its end line is raised to the
    /// start line when smaller.
    /// </summary>
    private static AgentIdeSymbolContext? SanitizeIdeSymbol(AgentIdeSymbolContext? symbol)
    {
        if (symbol is null)
        {
            return null;
        }

        var name = TrimField(symbol.Name, MaxIdeSymbolNameChars);
        var kind = TrimField(symbol.Kind, MaxIdeSymbolKindChars);
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }

        var startLine = Math.Max(1, symbol.StartLine);
        var endLine = Math.Max(startLine, symbol.EndLine);
        return new AgentIdeSymbolContext
        {
            Name = name,
            Kind = kind,
            StartLine = startLine,
            EndLine = endLine
        };
    }

    /// <summary>
    /// Shared by the IDE sanitizers: blank gives null, otherwise the trimmed text is cut to
    /// maxChars, so a 200-character title keeps its first 180 characters.
    /// </summary>
    private static string? TrimField(string? value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        return normalized.Length <= maxChars ? normalized : normalized[..maxChars];
    }
}
