/*
 * Implements the file-reading tools of the investigation loop: searching files by regex, glob or
 * plain text, reading a numbered window of a file, summarising a file with its indexed symbols,
 * and listing indexed symbols. Each tool returns a ToolExecutionObservation with a success flag,
 * an observation from BuildToolObservation whose sentence tells the model what to do next, and the
 * relative paths it touched. ReadFile and GetFileSummary also add a CodeContextSection to the
 * caller's sections list and the path to its files set, then pass leading text to
 * RememberFileSummary for semantic project memory. Symbol data comes from the repository index
 * snapshot. DescribeWorkspaceEvidence and ResolveWorkspacePathSafe add advisory context when a
 * requested path does not exist.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Core.Repository;
using GarneTo.Cloud.ModelGateway;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Matches the pattern against each candidate's path and, except for globs, against its lines,
    /// and collects one entry per matching file with its path, whether the path matched, and up to
    /// three line hits. A file is kept when either its path or at least one line matches.
    /// </summary>
    private ToolExecutionObservation SearchFiles(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments)
    {
        var pattern = GetString(arguments, "pattern", required: true);
        // Blank patterns and patterns over 200 characters are refused before any file system work
        // is done.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Length > 200)
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation("search_files", false, "Search pattern is empty or too long.", null, null, null),
                Array.Empty<string>());
        }

        var relativePath = GetString(arguments, "path", false);
        var recursive = GetBoolean(arguments, "recursive", defaultValue: true);
        // A missing or blank path searches from the workspace root, written as ".".
        var root = ResolveWorkspacePath(workspaceRoot, string.IsNullOrWhiteSpace(relativePath) ? "." : relativePath, mustExist: false);

        IEnumerable<string> candidates;
        // An existing file becomes the only candidate. A directory is enumerated lazily, recursing
        // unless "recursive" is false, which defaults to true.
        if (File.Exists(root))
        {
            candidates = [root];
        }
        else if (Directory.Exists(root))
        {
            candidates = Directory.EnumerateFiles(root, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }
        else
        {
            // The path is neither a file nor a directory, so a PathNotFound attempt is recorded
            // with the failure.
            var attempt = BuildFileToolAttempt("search_files", arguments, workspaceRoot, InvestigationToolFailureKind.PathNotFound, root);
            return new ToolExecutionObservation(
                false,
                BuildToolObservation("search_files", false, "Path was not found.", null, null, attempt),
                Array.Empty<string>());
        }

        var matcher = TryCompileSearchRegex(pattern);
        // A pattern is treated as a file-name glob only when TryCompileSearchRegex gives no
        // matcher and the pattern contains '*' or '?'. Globs are tested against names only and
        // never against file lines.
        var looksLikeFilenameGlob = matcher is null && pattern.IndexOfAny(new[] { '*', '?' }) >= 0;
        // The scope is used only in the wording of the empty-result messages below.
        var scope = string.IsNullOrWhiteSpace(relativePath) ? "." : relativePath.Replace('\\', '/').Trim();

        var matches = new List<object>();
        var references = new List<string>();
        var filesSearched = 0;
        var skipped = 0;

        var roles = new SourceFileRoles(workspaceRoot);
        var includedRoles = ReadIncludedRoles(arguments);
        // Naming a single file turns off the role filter, so a generated file is still searched
        // when it is asked for directly.
        var searchedASingleFile = File.Exists(root);
        var leftOut = new List<(string File, SourceFileRole Role)>();

        foreach (var candidate in candidates)
        {
            // Candidates that fail either check are counted in skipped, which only affects the
            // wording of the empty-result message.
            if (!IsAllowedFilePath(candidate) || !IsLikelyTextFile(candidate))
            {
                skipped++;
                continue;
            }

            // Generated and compiled files shadow the real source: a compiled `.js` of a
            // Vite/React component can match where the `.tsx` does not, and then every fix is
            // written to the file that is overwritten on the next build. They are excluded from a
            // root-cause search unless the caller asks, and they are still searched when the caller
            // names the file directly.
            if (!searchedASingleFile)
            {
                var role = roles.Classify(candidate);
                // Source files are always searched. Any other role is searched only if it is
                // listed in "include", and otherwise the file is kept in leftOut for the fallback
                // search after the loop.
                if (role != SourceFileRole.Source && !includedRoles.Contains(role))
                {
                    leftOut.Add((candidate, role));
                    continue;
                }
            }

            // Only files that pass both filters count as searched.
            filesSearched++;
            var relative = ToRelativePath(workspaceRoot, candidate);
            var normalized = relative.Replace('\\', '/');

            bool fileMatches;
            if (looksLikeFilenameGlob)
            {
                // The glob is tried against the bare file name and against the slash-normalised
                // relative path, ignoring case, so "Button*" matches a file of that name in any
                // directory.
                fileMatches = System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(relative), ignoreCase: true)
                    || System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, normalized, ignoreCase: true);
            }
            else if (matcher is not null)
            {
                // A regex that times out on a path counts as no path match, so the search carries
                // on with the line search and the next file.
                try
                {
                    fileMatches = matcher.IsMatch(normalized);
                }
                catch (RegexMatchTimeoutException)
                {
                    fileMatches = false;
                }
            }
            else
            {
                // The plain-text fallback is a case-insensitive substring test on the relative
                // path as ToRelativePath returns it, not on the slash-normalised form.
                fileMatches = relative.Contains(pattern, StringComparison.OrdinalIgnoreCase);
            }

            // Only the first three line hits from SearchFileLines are kept for each file.
            var lineHits = looksLikeFilenameGlob ? Array.Empty<object>() : SearchFileLines(candidate, pattern).Take(3).Cast<object>().ToArray();
            if (!fileMatches && lineHits.Length == 0)
            {
                continue;
            }

            references.Add(relative);
            matches.Add(new { path = relative, nameMatch = fileMatches, lines = lineHits });

            // The loop stops at MaxSearchMatches matching files. Later candidates are never looked
            // at, so filesSearched and leftOut describe only the files seen before the stop.
            if (matches.Count >= MaxSearchMatches)
            {
                break;
            }
        }

        // The summary of left-out files goes into every result below, and DescribeLeftOut treats a
        // null summary as nothing to report.
        var leftOutSummary = CountLeftOut(leftOut);

        // When nothing matched, left-out files are searched by content only. If up to ten of them
        // contain the pattern, the call succeeds with no references and names each file with its
        // role, so the model learns the term exists outside the application code.
        if (matches.Count == 0 && !looksLikeFilenameGlob)
        {
            var resolved = leftOut.Where(entry => SearchFileLines(entry.File, pattern).Any()).Take(10)
                .Select(entry => $"{ToRelativePath(workspaceRoot, entry.File).Replace('\\', '/')} ({SourceFileRoles.Name(entry.Role)})")
                .ToArray();
            if (resolved.Length > 0)
            {
                return new ToolExecutionObservation(
                    true,
                    BuildToolObservation("search_files", true,
                        "Not in the application code. '" + pattern + "' appears only in files left out of a root-cause search: " + string.Join(", ", resolved)
                        + ". Pass \"include\" with those roles to search them.",
                        new { matches, resolvedIn = resolved, leftOut = leftOutSummary }, null, null),
                    Array.Empty<string>());
            }
        }

        // The call still succeeds with an empty result, and the guide depends on the cause. Zero
        // readable files is not evidence of absence, a regex miss says nothing about the
        // individual terms, a glob miss points to list_files, and a plain-text miss means the name
        // itself is wrong.
        if (matches.Count == 0)
        {
            var searched = filesSearched == 0
                ? "Searched 0 files in " + (string.IsNullOrWhiteSpace(scope) || scope == "." ? "the repository" : scope)
                    + " — nothing there was readable as text, so this is NOT evidence of absence. "
                : skipped > 0
                    ? $"Searched {filesSearched} file(s) in {(string.IsNullOrWhiteSpace(scope) || scope == "." ? "the repository" : scope)}, {skipped} skipped as non-text. "
                    : $"Searched {filesSearched} file(s) in {(string.IsNullOrWhiteSpace(scope) || scope == "." ? "the repository" : scope)}. ";
            var guide = filesSearched == 0
                ? searched + "Check the path, or list_files it to see what is actually there."
                : matcher is not null
                    ? searched + "No match for the pattern '" + pattern + "'. This says nothing about whether the individual terms exist — search ONE plain term on its own to find out."
                : looksLikeFilenameGlob
                    ? searched + "No file matches '" + pattern + "'. Do not retry variants — list_files that directory and read the real file names."
                    : searched + "'" + pattern + "' appears nowhere — that name is wrong. Do not retry variants. Open the type/entity owning this concept and read its real member names (get_symbols lists them), then search that.";
            return new ToolExecutionObservation(
                true,
                BuildToolObservation("search_files", true, guide, new { matches }, null, null),
                references);
        }

        // With matches, the statement adds the symbol facts built from the matched paths, when
        // there are any, and the left-out counts.
        var symbolFacts = BuildSymbolFactsEnrichment(workspaceRoot, pattern, references, roles, includedRoles);
        var statement = $"Found {matches.Count} match(es).{(symbolFacts is null ? string.Empty : DescribeSymbolFacts(symbolFacts))}{DescribeLeftOut(leftOutSummary)}";
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("search_files", true, statement, new { matches, symbolFacts, leftOut = leftOutSummary }, null, null),
            references);
    }

    /// <summary>
    /// Renders the left-out counts as one sentence, for example {"a":3,"b":1} becomes " Left out as
    /// not application code: 3 a, 1 b. Pass "include":["a","b"] to search them too." Only a null
    /// dictionary yields an empty string.
    /// </summary>
    private static string DescribeLeftOut(Dictionary<string, int> counts)
    {
        if (counts is null)
        {
            return string.Empty;
        }

        return " Left out as not application code: "
            + string.Join(", ", counts.Select(pair => $"{pair.Value} {pair.Key}"))
            + ". Pass \"include\":[\"" + string.Join("\",\"", counts.Keys) + "\"] to search them too.";
    }

    /// <summary>
    /// Builds the read_file failure for a file the account may not read. It records an AccessDenied
    /// attempt and tells the model not to ask for the file again.
    /// </summary>
    private ToolExecutionObservation AccessDeniedObservation(
        JsonElement arguments,
        string workspaceRoot,
        string relative,
        string path)
    {
        var attempt = BuildFileToolAttempt("read_file", arguments, workspaceRoot, InvestigationToolFailureKind.AccessDenied, path);
        return new ToolExecutionObservation(
            false,
            BuildToolObservation(
                "read_file",
                false,
                "'" + relative + "' cannot be read: the user's account does not have access to it. Do NOT request it again. Work from what you can read, and say in your answer which file you could not read.",
                null,
                null,
                attempt),
            Array.Empty<string>());
    }

    /// <summary>
    /// Probes whether the parent directory can be listed. Missing directories and paths without a
    /// directory part give false. Only UnauthorizedAccessException maps to true, and other
    /// exceptions propagate.
    /// </summary>
    private static bool IsInAFolderTheAccountCannotRead(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(directory).GetEnumerator();
            // EnumerateFileSystemEntries is lazy, so MoveNext forces the directory to be opened
            // inside the try. Whether an entry exists does not matter.
            entries.MoveNext();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Returns a window of a file's lines, numbered the way the model reads them, and reports where
    /// to continue. The window is limited by a line count and a character budget.
    /// </summary>
    private ToolExecutionObservation ReadFile(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments,
        List<CodeContextSection> sections,
        HashSet<string> files)
    {
        var relative = GetString(arguments, "path", required: true);
        var path = ResolveWorkspacePath(workspaceRoot, relative, mustExist: false);
        // File.Exists also returns false when the caller lacks permission, so a file that seems to
        // be missing inside an unlistable folder is reported as access denied rather than not
        // found.
        if (!File.Exists(path) && IsInAFolderTheAccountCannotRead(path))
        {
            return AccessDeniedObservation(arguments, workspaceRoot, relative, path);
        }

        if (!File.Exists(path))
        {
            // A guide that says only "check the path" gives the model no basis to pick a different
            // one, so this one names the way to find the real path.
            var attempt = BuildFileToolAttempt("read_file", arguments, workspaceRoot, InvestigationToolFailureKind.PathNotFound, path);
            return new ToolExecutionObservation(
                false,
                BuildToolObservation("read_file", false, "No file exists at '" + relative + "'. Do NOT request this path again — reading it will keep failing. The path in the request may be wrong or assumed. Establish where the file actually lives first: call list_files on its parent directory (or the repository root) or search_files for the file name or a symbol it should contain, then read the file that actually exists.", null, null, attempt),
                Array.Empty<string>());
        }

        if (!IsLikelyTextFile(path))
        {
            return new ToolExecutionObservation(false, BuildToolObservation("read_file", false, "Only text files can be read.", null, null, null), Array.Empty<string>());
        }

        string content;
        try
        {
            // Only UnauthorizedAccessException is turned into an observation here, and other read
            // errors propagate.
            content = File.ReadAllText(path);
        }
        catch (UnauthorizedAccessException)
        {
            return AccessDeniedObservation(arguments, workspaceRoot, relative, path);
        }

        // Redaction happens before splitting, so every returned line, the section content and the
        // remembered summary carry redacted text.
        content = Redact(content);
        // Line numbers follow from a count: a normalised source array is never empty, so the
        // phantom trailing element a terminator split leaves behind has to go first.
        var lines = TrimPhantomFinalLine(content.Replace("\r\n", "\n").Split('\n'));
        var totalLines = lines.Length;

        var requestedOffset = GetInt(arguments, "offset", 1);
        var offset = Math.Clamp(requestedOffset < 1 ? 1 : requestedOffset, 1, Math.Max(1, totalLines));

        var requestedLimit = GetInt(arguments, "limit", DefaultReadFileLines);
        if (requestedOffset <= 1 && requestedLimit == 1)
        {
            // A one-line read from the top is taken as a request for the default window.
            requestedLimit = DefaultReadFileLines;
        }

        // A limit below 1 falls back to DefaultReadFileLines, and anything above MaxReadFileLines
        // is capped.
        var limit = Math.Clamp(requestedLimit < 1 ? DefaultReadFileLines : requestedLimit, 1, MaxReadFileLines);

        var start = offset - 1;
        var window = new List<string>();
        var usedChars = 0;
        // Each line costs its length plus one for the newline. The character budget stops the
        // window only after at least one line is taken, so a single overlong line is still
        // returned and the read always advances when lines remain.
        for (var index = start; index < totalLines && window.Count < limit; index++)
        {
            var lineLength = lines[index].Length + 1;
            if (usedChars + lineLength > MaxFileChars && window.Count > 0)
            {
                break;
            }

            window.Add(lines[index]);
            usedChars += lineLength;
        }

        var emitted = window.Count;
        // Truncated is true whenever lines remain after the window, whether the line limit or the
        // character budget stopped it. For example, offset 450 with limit 200 in a 500-line file
        // emits 51 lines, giving nextOffset 501 and not truncated.
        var nextOffset = offset + emitted;
        var truncated = nextOffset <= totalLines;
        var text = string.Join("\n", window);
        var numbered = new StringBuilder();
        for (var index = 0; index < emitted; index++)
        {
            numbered.Append((offset + index).ToString().PadLeft(6)).Append("  ").AppendLine(window[index]);
        }

        var normalized = ToRelativePath(workspaceRoot, path);
        // The section holds the unnumbered text. Offset 10 with 5 lines gives EndLine 14, and when
        // no line is emitted EndLine equals StartLine.
        files.Add(normalized);
        sections.Add(
            new CodeContextSection
            {
                Path = normalized,
                Content = text,
                Purpose = "llm_investigation_read_file",
                StartLine = offset,
                EndLine = emitted > 0 ? offset + emitted - 1 : offset
            });

        // Remembered only from a read that starts at line one.
        if (offset == 1)
        {
            RememberFileSummary(workspaceRoot, normalized, text);
        }

        var coverage = truncated
            ? $"Read {normalized} lines {offset}-{offset + emitted - 1} of {totalLines}. " +
              $"Continue with offset={nextOffset}, or use get_symbols/search_files to jump to a specific region."
            : $"Read {normalized} lines {offset}-{offset + emitted - 1} of {totalLines} (end of file).";

        return new ToolExecutionObservation(
            true,
            BuildToolObservation("read_file", true, coverage, new
            {
                path = normalized,
                // The lines with their numbers, in the same shape the model reads.
                numbered = numbered.ToString().TrimEnd('\n'),
                startLine = offset,
                lineCount = emitted,
                totalLines,
                truncated,
                // null at end of file, so a mechanical caller cannot keep reading past it.
                nextOffset = truncated ? nextOffset : (int?)null,
                hasMore = truncated
            }, null, null),
            [normalized]);
    }

    /// <summary>
    /// Returns a redacted preview of the file with the index's file type, up to 40 symbols and up
    /// to 40 imports for it. Like ReadFile, it records the file as read.
    /// </summary>
    private ToolExecutionObservation GetFileSummary(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments,
        List<CodeContextSection> sections,
        HashSet<string> files)
    {
        var relative = GetString(arguments, "path", required: true);
        // mustExist is true here but false in ReadFile. Anything that is not an existing
        // text file is still refused just below.
        var path = ResolveWorkspacePath(workspaceRoot, relative, mustExist: true);
        if (!File.Exists(path) || !IsLikelyTextFile(path))
        {
            return new ToolExecutionObservation(false, BuildToolObservation("get_file_summary", false, "Text file was not found.", null, null, null), Array.Empty<string>());
        }

        var normalized = ToRelativePath(workspaceRoot, path);
        var rawContent = File.ReadAllText(path);
        var content = Redact(rawContent);
        // A long file is cut at MaxSummaryChars and then back to its last complete line. The
        // "[truncated]" marker goes only into the returned preview and not into the section.
        var wasTruncated = content.Length > MaxSummaryChars;
        var preview = wasTruncated ? TrimToLastCompleteLine(content[..MaxSummaryChars]) : content;
        var assembledPreview = wasTruncated ? preview + "\n[truncated]" : content;
        var snapshot = _repositoryIndexService.GetSnapshot();
        // Index entries are matched by NormalizePath, ignoring case. A file with no index entry
        // gets a null fileType and an empty imports list.
        var fileEntry = snapshot.Files.FirstOrDefault(file => string.Equals(NormalizePath(file.Path), NormalizePath(normalized), StringComparison.OrdinalIgnoreCase));
        var symbols = snapshot.Symbols
            .Where(symbol => string.Equals(NormalizePath(symbol.FilePath), NormalizePath(normalized), StringComparison.OrdinalIgnoreCase))
            .Take(40)
            .Select(symbol => new { symbol.Name, symbol.SymbolType, symbol.Signature, symbol.StartLine, symbol.EndLine })
            .ToArray();

        files.Add(normalized);
        sections.Add(
            new CodeContextSection
            {
                Path = normalized,
                Content = preview,
                Purpose = "llm_investigation_file_summary",
                StartLine = 1,
                EndLine = CountLines(preview)
            });

        // Remembered from the whole redacted file, not from the truncated preview.
        RememberFileSummary(workspaceRoot, normalized, content);

        return new ToolExecutionObservation(
            true,
            BuildToolObservation("get_file_summary", true, "Summarized " + normalized + ".", new
            {
                path = normalized,
                fileType = fileEntry?.FileType,
                symbols,
                imports = fileEntry?.Imports.Take(40).ToArray() ?? Array.Empty<string>(),
                preview = assembledPreview
            }, null, null),
            [normalized]);
    }

    /// <summary>
    /// Saves the first PersistedSummaryChars characters and up to 40 distinct, non-blank symbol
    /// names from the index to semantic project memory. Nothing is saved when memory is absent or
    /// the text is blank.
    /// </summary>
    private void RememberFileSummary(string workspaceRoot, string normalizedPath, string leadingText)
    {
        // Nothing is remembered while a sub-investigation is running.
        if (SubInvestigationLimits.Ambient.Value is not null)
        {
            return;
        }

        if (_semanticProjectMemory is null || string.IsNullOrWhiteSpace(leadingText))
        {
            return;
        }

        // Any failure is logged at debug level and swallowed, so a failed save never fails the
        // tool call that triggered it.
        try
        {
            var snapshot = _repositoryIndexService.GetSnapshot();
            var summary = leadingText.Length > PersistedSummaryChars ? leadingText[..PersistedSummaryChars] : leadingText;
            var symbols = snapshot.Symbols
                .Where(symbol => string.Equals(NormalizePath(symbol.FilePath), NormalizePath(normalizedPath), StringComparison.OrdinalIgnoreCase))
                .Select(symbol => symbol.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .Take(40)
                .ToArray();
            _semanticProjectMemory.SaveFileSummary(
                workspaceRoot,
                new PersistedFileSummary
                {
                    Path = normalizedPath,
                    Summary = summary,
                    Symbols = symbols
                });
        }
        catch (Exception exception)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, exception, "File summary could not be remembered. path={Path}", normalizedPath);
        }
    }

    /// <summary>
    /// Lists up to 80 indexed symbols, filtered by an exact normalised file path and by a
    /// case-insensitive substring of the name or signature. A directory path matches no symbol,
    /// because the filter compares whole file paths.
    /// </summary>
    private ToolExecutionObservation GetSymbols(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments)
    {
        var pathFilter = GetString(arguments, "path", false);
        var query = GetString(arguments, "query", false);
        if (!string.IsNullOrWhiteSpace(pathFilter))
        {
            // The resolved value is discarded. The call runs only for what ResolveWorkspacePath
            // does with the path, and the filter below compares the raw "path" argument.
            ResolveWorkspacePath(workspaceRoot, pathFilter, mustExist: false);
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        var matchingQuery = snapshot.Symbols
            .Where(symbol => string.IsNullOrWhiteSpace(pathFilter) || string.Equals(NormalizePath(symbol.FilePath), NormalizePath(pathFilter), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var symbols = matchingQuery
            .Where(symbol => string.IsNullOrWhiteSpace(query) || symbol.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || symbol.Signature?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
            .Take(80)
            .Select(symbol => new { symbol.FilePath, symbol.Name, symbol.SymbolType, symbol.ContainerName, symbol.Signature, symbol.StartLine, symbol.EndLine })
            .ToArray();
        // The returned references are the distinct files of the returned symbols, compared
        // ignoring case.
        var files = symbols.Select(symbol => symbol.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Say how many symbols the query left out, and where to look next: a line number is the
        // difference between a cheap, targeted read and reading the whole file again.
        var statement = !string.IsNullOrWhiteSpace(query) && matchingQuery.Length > symbols.Length
            ? $"Returned {symbols.Length} of {matchingQuery.Length} symbol(s) — the rest did not match '{query}'. " +
              "Call again without a query to see them all."
            : $"Returned {symbols.Length} symbol(s).";

        // Up to five returned symbols with a known start line are named, so the next call can be a
        // read_file at that offset.
        var located = symbols.Where(symbol => symbol.StartLine > 0).Take(5).Select(symbol => (string)$"{symbol.Name} at line {symbol.StartLine}").ToArray();
        if (located.Length > 0)
        {
            statement += " " + string.Join(", ", located) + ". Read one with read_file using that line as \"offset\" — do not repeat this call.";
        }

        return new ToolExecutionObservation(
            true,
            BuildToolObservation("get_symbols", true, statement, new { symbols }, null, null),
            files);
    }

    /// <summary>
    /// Default and null elements become "{}", as does any element whose raw text cannot be taken,
    /// so callers always get a JSON object string.
    /// </summary>
    internal static string SafeArgumentsJson(JsonElement arguments)
    {
        try
        {
            return arguments.ValueKind == JsonValueKind.Undefined || arguments.ValueKind == JsonValueKind.Null
                ? "{}"
                : arguments.GetRawText();
        }
        catch (InvalidOperationException)
        {
            return "{}";
        }
    }

    /// <summary>
    /// When a read-only observation is about to be returned to the model, says what it actually
    /// contains when the requested path is wrong — so the *next* attempt is informed instead of a
    /// guess. Returns null when there is nothing useful to add (path exists, unresolvable, or the
    /// request carried no path at all).
    /// </summary>
    internal static string? DescribeWorkspaceEvidence(string workspaceRoot, string argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(argumentsJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // "path" takes precedence over "directory". A non-string value makes GetString throw,
            // which the outer catch turns into null.
            var requested = (document.RootElement.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null)
                ?? (document.RootElement.TryGetProperty("directory", out var directoryElement) ? directoryElement.GetString() : null);
            if (string.IsNullOrWhiteSpace(requested))
            {
                return null;
            }

            // A rooted request makes Path.Combine return it unchanged, and the root check then
            // drops any result outside the workspace.
            var candidate = Path.GetFullPath(Path.Combine(workspaceRoot, requested));
            var rootPath = Path.GetFullPath(workspaceRoot);
            if (!IsUnderRoot(rootPath, candidate))
            {
                return null;
            }

            if (File.Exists(candidate) || Directory.Exists(candidate))
            {
                return null;
            }

            var nearest = Path.GetDirectoryName(candidate);
            // Walks up to the nearest existing ancestor, never above the root's length. If the
            // walk runs out of parents, the root is used.
            while (nearest is not null && !Directory.Exists(nearest) && nearest.Length > rootPath.Length)
            {
                nearest = Path.GetDirectoryName(nearest);
            }

            nearest ??= rootPath;
            if (!Directory.Exists(nearest))
            {
                return null;
            }

            // Directories are listed with a trailing '/', sorted ignoring case and capped at
            // MaxDisplayedEntries. For example: "'src/Foo' does not exist. 'src' contains: Bar/,
            // a.cs".
            var entries = Directory.EnumerateFileSystemEntries(nearest)
                .Select(entry => Directory.Exists(entry) ? Path.GetFileName(entry) + "/" : Path.GetFileName(entry))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Take(MaxDisplayedEntries)
                .ToArray();
            var relativeDirectory = Path.GetRelativePath(rootPath, nearest).Replace('\\', '/');
            return entries.Length == 0
                ? $"'{requested}' does not exist. '{relativeDirectory}' exists and is empty."
                : $"'{requested}' does not exist. '{relativeDirectory}' contains: {string.Join(", ", entries)}";
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The tool names the loop accepts. Internal so a test can enumerate them without standing up
    /// a whole investigation session.
    /// </summary>
    internal static IReadOnlyCollection<string> CallableToolNamesForTests => SupportedTools;

    /// <summary>
    /// Maps both separator styles to the platform separator. A rooted path is used as given, and
    /// any other path is joined to the full workspace root. The result is null for blank input, for
    /// a path outside the root, or on any exception.
    /// </summary>
    private static string? ResolveWorkspacePathSafe(string workspaceRoot, string relativePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            var rootPath = Path.GetFullPath(workspaceRoot);
            var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            var candidate = Path.IsPathRooted(normalized)
                ? Path.GetFullPath(normalized)
                : Path.GetFullPath(Path.Combine(rootPath, normalized));
            if (!IsUnderRoot(rootPath, candidate))
            {
                return null;
            }

            return candidate;
        }
        catch
        {
            // Advisory only - any resolution failure simply means no extra context.
            return null;
        }
    }
}
