using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Core.Agent.Vision;
using GarneTo.Api.Services;
using CoreTaskType = GarneTo.Api.Core.Agent.Models.TaskType;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// True when the intent or operation asks for a command run, no
    /// long-running process is involved, and the request is not explicitly
    /// marked as going beyond a project build.
    /// </summary>
    internal static bool ShouldRunCommandDirectly(
        string? intentKind,
        string? operation,
        ExternalCapabilityNeed externalCapability,
        bool? projectBuildOnly = null)
    {
        // A long-running process is checked first, so it blocks a direct run even when the intent
        // is RunCommand.
        if (externalCapability.HasFlag(ExternalCapabilityNeed.LongRunningProcess))
        {
            return false;
        }

        // Only an explicit false blocks the run. Null, meaning the scope is unknown, still allows
        // a direct run.
        if (projectBuildOnly == false)
        {
            return false;
        }

        return string.Equals(intentKind, "RunCommand", StringComparison.OrdinalIgnoreCase)
            || string.Equals(operation, "runCommand", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the task should begin with a workspace investigation via an agent loop.
    /// <para>
    /// Scaffold intents never run it. Image evidence always requires the loop, and so does any
    /// external capability other than plain execution of a requested command. A bare Generate is only
    /// promoted to investigation for explicit repository analysis/explanation, or when changes are
    /// forbidden; Modify, Plan, Debug, Validate and Refactor always inspect.
    /// </para>
    /// </summary>
    internal static bool ShouldRunReadOnlyInvestigation(
        CoreTaskType taskType,
        string? intentKind,
        bool hasImages = false,
        ExternalCapabilityNeed externalCapability = ExternalCapabilityNeed.None,
        bool changesForbidden = false)
    {
        // The scaffold check comes before the image and capability checks, so a scaffold intent
        // with images attached still skips investigation.
        if (CanonicalIntentClassifier.IsScaffoldIntentKind(intentKind))
        {
            return false;
        }

        if (hasImages)
        {
            return true;
        }

        // The only external need that does not force investigation is plain Execution on a
        // RunCommand intent. Execution combined with any other flag still forces it.
        var needsExternalObservation =
            externalCapability != ExternalCapabilityNeed.None
            && !(externalCapability == ExternalCapabilityNeed.Execution
                && string.Equals(intentKind, "RunCommand", StringComparison.OrdinalIgnoreCase));
        if (needsExternalObservation)
        {
            return true;
        }

        return taskType switch
        {
            CoreTaskType.Generate =>
                string.Equals(intentKind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
                || string.Equals(intentKind, "Explain", StringComparison.OrdinalIgnoreCase)
                || (changesForbidden
                    && string.Equals(intentKind, "RunCommand", StringComparison.OrdinalIgnoreCase))
                || (changesForbidden
                    && (string.Equals(intentKind, "RepoModify", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(intentKind, "RepoPlan", StringComparison.OrdinalIgnoreCase))),
            CoreTaskType.Modify => true,
            CoreTaskType.Plan => true,
            CoreTaskType.Debug => true,
            CoreTaskType.Validate => true,
            CoreTaskType.Refactor => true,
            _ => false
        };
    }


    private bool CanReturnClassifierDirectAnswer(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalIntentSummary classifiedIntent)
    {
        var gate = _directAnswerRouting;
        // The confidence threshold is clamped to [0, 1]. A threshold configured above 1 therefore
        // still lets a confidence of exactly 1.0 through. A direct answer with no blocks is never
        // returned.
        if (!gate.Enabled
            || classifiedIntent.DirectAnswer is null
            || classifiedIntent.DirectAnswer.Blocks.Count == 0
            || classifiedIntent.Confidence < Math.Clamp(gate.MinimumConfidence, 0.0, 1.0)
            || !gate.EligibleIntents.Contains(classifiedIntent.Kind, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var isExplain = string.Equals(classifiedIntent.Kind, "Explain", StringComparison.OrdinalIgnoreCase);
        var isExampleOnly = string.Equals(classifiedIntent.Kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase);
        var hasExplainContext = isExplain && HasUsableExplainContext(request, parsedIntent);
        // A concrete repo file the user NAMED is evidence that a fixed example
        // cannot answer questions about THIS code, so the request routes
        // through the codebase lookup instead.
        var namesRepoFile = CanonicalIntentClassifier.NamesConcreteRepoFile(
            request,
            parsedIntent,
            string.IsNullOrWhiteSpace(parsedIntent.OriginalInput)
                ? parsedIntent.Objective
                : parsedIntent.OriginalInput);
        var requestedTargetScope = HasExplicitClientScope(request) || namesRepoFile;
        // For ExampleOnly, the only thing that needs the codebase is a repo file the user named; a
        // client scope alone does not. For other intents, Explain context that is already usable
        // overrides any requested scope.
        var requiresCodebaseContext = isExampleOnly
            ? namesRepoFile
            : requestedTargetScope && !hasExplainContext;

        // Editing-type tasks and any request carrying diagnostics never get a canned answer,
        // whatever the classifier said.
        if ((request.TaskType is CoreTaskType.Modify or CoreTaskType.Plan or CoreTaskType.Debug or CoreTaskType.Validate or CoreTaskType.Refactor
                || request.Diagnostics.Count > 0)
            || requiresCodebaseContext)
        {
            return false;
        }

        return true;
    }

    private void HydrateClassifierTargetContext(AgentRequest request)
    {
        var targetPath = request.TargetPath ?? request.Context?.IdeAction?.TargetPath;
        // A section counts as already present only when its path matches the target and its
        // content is non-blank. A matching section with blank content is replaced by the hydrated
        // one.
        if (string.IsNullOrWhiteSpace(targetPath)
            || request.RelevantSections.Any(section => string.Equals(NormalizePath(section.Path), NormalizePath(targetPath), StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(section.Content)))
        {
            return;
        }

        if (!_currentFileContextHydrator.TryHydrate(
                request.Context?.WorkspaceRoot,
                targetPath,
                [targetPath],
                out var hydratedSection,
                out _)
            || hydratedSection is null)
        {
            return;
        }

        // The stale section for the target path is removed before the hydrated one is appended, so
        // the target appears only once.
        request.RelevantSections = request.RelevantSections
            .Where(section => !string.Equals(NormalizePath(section.Path), NormalizePath(targetPath), StringComparison.OrdinalIgnoreCase))
            .Append(hydratedSection)
            .ToArray();
    }

    private static bool HasUsableExplainContext(AgentRequest request, AgentIntent parsedIntent)
    {
        return request.RelevantSections.Concat(parsedIntent.RelevantSections).Any(section =>
            !string.IsNullOrWhiteSpace(section.Path)
            && !string.IsNullOrWhiteSpace(section.Content));
    }

    private static AgentResponse BuildClassifierDirectAnswerResponse(
        CanonicalIntentSummary classifiedIntent,
        string requestId)
    {
        var answer = classifiedIntent.DirectAnswer
            ?? throw new InvalidOperationException("A classifier direct answer is required.");
        // For "code" blocks the text is moved into the code field and text is set to null, so a
        // client reads exactly one of the two.
        var items = answer.Blocks
            .Select(block => new
            {
                type = block.Type,
                text = string.Equals(block.Type, "code", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : block.Text,
                code = string.Equals(block.Type, "code", StringComparison.OrdinalIgnoreCase)
                    ? block.Text
                    : null,
                language = block.Language,
                title = block.Title,
                description = block.Description,
                style = block.Style,
                items = block.Items
            });
        var content = JsonSerializer.Serialize(new
        {
            type = "direct_answer",
            title = answer.Title,
            blocks = items
        });
        var response = new AgentResponse
        {
            Type = "generate",
            Content = content,
            Diff = null,
            ResolvedTaskType = CoreTaskType.Generate,
            RequiresPlan = false,
            Confidence = classifiedIntent.Confidence,
            Metadata = new ResponseMetadata
            {
                TokensUsed = classifiedIntent.ModelTotalTokens,
                PromptTokensUsed = classifiedIntent.ModelPromptTokens,
                CompletionTokensUsed = classifiedIntent.ModelCompletionTokens,
                RetryCount = 0,
                ExecutionTime = classifiedIntent.ModelExecutionTimeMs
            },
            Canonical = new CanonicalResponseEnvelope
            {
                RequestId = requestId,
                Mode = "direct_answer",
                Status = "completed",
                Blocks = answer.Blocks,
                Artifacts = new CanonicalResponseArtifacts
                {
                    Summary = new CanonicalSummaryArtifact
                    {
                        FilesChanged = 0,
                        Retries = 0,
                        BuildStatus = "not_run",
                        TestStatus = "not_run"
                    }
                },
                Details = new CanonicalResponseDetails
                {
                    Debug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["type"] = "generate",
                        ["resolvedTaskType"] = CoreTaskType.Generate.ToString(),
                        ["intent"] = classifiedIntent.Kind,
                        ["route"] = "classifier_direct_answer"
                    }
                }
            }
        };
        return response;
    }

    private Task AttachImageDescriptionAsync(AgentRequest request, CancellationToken cancellationToken) =>
        AttachedImageContext.EnsureDescribedAsync(request, _attachedImageReader, _logger, cancellationToken);

    /// <summary>
    /// Returns the result unchanged unless it is a Modify whose objective
    /// names exactly one symbol to remove and a known file resolves that
    /// declaration. The removal is then rewritten as an edit that deletes the
    /// literal declaration text, plus import and usage cleanups in other files.
    /// </summary>
    internal static ExecutionEnvelope RedirectRemovalToDeclaration(
        ExecutionEnvelope execution,
        AgentIntent intent,
        CoreTaskType taskType,
        string? workspaceRoot = null,
        Func<string, string?>? readFile = null,
        ILogger? logger = null)
    {
        if (taskType != CoreTaskType.Modify)
        {
            logger?.LogInformation(
                "Removal redirect declined: not a Modify task. taskType={TaskType}", taskType);
            return execution;
        }

        // Resolution is a pure function of (objective, file texts), so a second
        // invocation against the same inputs must be a no-op. A re-application
        // against an already-redirected result would resolve the declaration
        // again and queue a second whole-declaration delete. The marker makes
        // the second call a no-op.
        if (execution.Result is ModifyResult marked
            && string.Equals(marked.AnchorStrategy, ResolvedDeclarationAnchor, StringComparison.Ordinal))
        {
            return execution;
        }

        var symbol = Patching.Planning.SymbolRemovalIntent.Resolve(intent.Objective);
        if (symbol is null)
        {
            logger?.LogInformation(
                "Removal redirect declined: the objective does not clearly name one symbol to remove. objective={Objective}",
                intent.Objective ?? "<null>");
            return execution;
        }

        // A class is frequently declared in a sibling file rather than the file
        // it is imported into, so every file the intent knows about is a
        // candidate.
        var candidateFiles = new List<string>();
        if (!string.IsNullOrWhiteSpace(intent.TargetPath))
            candidateFiles.Add(intent.TargetPath!);
        foreach (var section in intent.RelevantSections)
            if (!string.IsNullOrWhiteSpace(section.Path))
                candidateFiles.Add(section.Path);

        // When no reader is passed in, a file that does not exist reads as null, which is treated
        // the same as an empty file.
        var readContent = readFile ?? (path => File.Exists(path) ? File.ReadAllText(path) : null);
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Paths are de-duplicated without regard to case, and file types the resolver does not
        // support are skipped before any read. A file that reads as null or empty is never a
        // candidate.
        foreach (var relativePath in candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!GarneTo.Api.Core.Agent.Patching.Planning.DeclarationResolver.SupportsFile(relativePath))
                continue;

            var absolutePath = string.IsNullOrWhiteSpace(workspaceRoot)
                ? relativePath
                : Path.Combine(workspaceRoot!, relativePath.Replace('/', Path.DirectorySeparatorChar));
            var text = readContent(absolutePath);
            if (!string.IsNullOrEmpty(text))
                texts[relativePath] = text!;
        }

        var range = GarneTo.Api.Core.Agent.Patching.Planning.DeclarationResolver.ResolveAcrossFiles(texts, symbol);
        if (range is null || !texts.TryGetValue(range.RelativePath, out var source))
        {
            logger?.LogInformation(
                "Removal redirect declined: no declaration of '{Symbol}' resolved. workspaceRoot={WorkspaceRoot} candidates={CandidateCount} loaded={LoadedCount} targetPath={TargetPath}",
                symbol,
                string.IsNullOrWhiteSpace(workspaceRoot) ? "<none>" : workspaceRoot,
                candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                texts.Count,
                intent.TargetPath ?? "<none>");
            return execution;
        }

        // Line endings are normalised here only to check the range against the file's line count.
        // The slice itself is taken from the raw source, so the Search text keeps the file's own
        // endings and matches it byte for byte.
        var sourceLines = source.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // The resolver's range is 1-based and inclusive. If it ends past the last line, it was
        // computed from different text, so it is not trusted.
        if (range.EndLine > sourceLines.Length)
        {
            logger?.LogInformation(
                "Removal redirect declined: resolved range runs past the file. symbol={Symbol} path={Path} endLine={EndLine} fileLines={FileLines}",
                symbol, range.RelativePath, range.EndLine, sourceLines.Length);
            return execution;
        }

        // The declaration's own bytes, verbatim, including its line terminator,
        // so the removal is an edit that names exactly the segment it targets.
        if (!TryGetVerbatimLineSpan(source, range.StartLine, range.EndLine, out var declarationText, includeTrailingTerminator: true))
        {
            logger?.LogInformation(
                "Removal redirect declined: could not slice lines {StartLine}-{EndLine} verbatim. symbol={Symbol} path={Path}",
                range.StartLine, range.EndLine, symbol, range.RelativePath);
            return execution;
        }

        // The symbol is removed from every import of it, in the same edit set
        // as the declaration itself.
        var importCleanups = new List<ModifyEdit>();
        // Beyond imports, every JSX element that renders the symbol is a second
        // independent reference that would break once its type is gone.
        var usageCleanups = new List<ModifyEdit>();
        // Without a workspace root, reference lookup is skipped, and only the declaration itself
        // is deleted. Files that import or render the symbol are left untouched.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            var references = Patching.Planning.SymbolReferenceFinder.Find(
                workspaceRoot!,
                symbol,
                range.RelativePath,
                reader: readContent);
            foreach (var reference in references.Where(reference => reference.Kind == Patching.Planning.SymbolReferenceFinder.ReferenceKind.Import))
            {
                var rewritten = Patching.Planning.SymbolReferenceFinder.RewriteImportWithoutSymbol(reference.Text, symbol);
                importCleanups.Add(new ModifyEdit
                {
                    // The import lives in the consuming file, not the declaring
                    // file. The reference carries its own repo-relative path.
                    TargetPath = reference.RelativePath,
                    Search = reference.Text,
                    // Null when the import has nothing left once the symbol is
                    // gone, so it is removed whole.
                    Replace = rewritten ?? string.Empty
                });
            }

            // Usages must be fixed in the FILE THAT HOLDS THEM, not the file the
            // objective named: a component and the code that renders it are
            // often declared in different files. Read each such file once here.
            var usageFiles = references
                .Where(reference => reference.Kind == Patching.Planning.SymbolReferenceFinder.ReferenceKind.Usage)
                .Select(reference => reference.RelativePath)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var usageFile in usageFiles)
            {
                var usageAbsolutePath = Path.Combine(
                    workspaceRoot!, usageFile.Replace('/', Path.DirectorySeparatorChar));
                var usageText = readContent(usageAbsolutePath);
                // A usage file that cannot be read, or is empty, gets no usage edits.
                if (string.IsNullOrEmpty(usageText)) continue;

                foreach (var element in Patching.Planning.SymbolReferenceFinder.FindRemovableJsxElements(usageText!, symbol))
                {
                    usageCleanups.Add(new ModifyEdit
                    {
                        TargetPath = usageFile,
                        Search = element,
                        Replace = string.Empty
                    });
                }
            }
        }

        // Prior edits to the declaration's own file are dropped: they would
        // overlap the declaration edit. A prior edit that duplicates a cleanup
        // is dropped too, so the cleanup does not arrive twice.
        var edits = (execution.Result is ModifyResult prior ? prior.Edits : Array.Empty<ModifyEdit>())
            .Where(edit => !string.IsNullOrWhiteSpace(edit.TargetPath)
                && !string.Equals(edit.TargetPath, range.RelativePath, StringComparison.OrdinalIgnoreCase)
                && !importCleanups
                    .Concat(usageCleanups)
                    .Any(cleanup => string.Equals(cleanup.TargetPath, edit.TargetPath, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(cleanup.Search?.Trim(), edit.Search?.Trim(), StringComparison.Ordinal)))
            .ToList();
        // Prior edits come first, then import cleanups, then usage cleanups. The declaration
        // delete is always appended last, and the returned result always holds it.
        edits.AddRange(importCleanups);
        edits.AddRange(usageCleanups);

        edits.Add(new ModifyEdit
        {
            TargetPath = range.RelativePath,
            Search = declarationText,
            Replace = string.Empty
        });

        logger?.LogInformation(
            "Removal redirect applied. symbol={Symbol} path={Path} lines={StartLine}-{EndLine} importCleanups={ImportCleanups} usageCleanups={UsageCleanups} totalEdits={TotalEdits}",
            symbol, range.RelativePath, range.StartLine, range.EndLine, importCleanups.Count, usageCleanups.Count, edits.Count);

        return new ExecutionEnvelope
        {
            TaskType = execution.TaskType,
            Attempt = execution.Attempt,
            ParsedSuccessfully = true,
            ParseError = null,
            RawPayload = execution.RawPayload,
            ProviderResponse = execution.ProviderResponse,
            IsRejected = false,
            FailureType = null,
            FailureMessage = null,
            LockedTargetPath = execution.LockedTargetPath,
            LockedTargetSnippet = execution.LockedTargetSnippet,
            Result = new ModifyResult(edits)
            {
                ExactAnchorMatch = true,
                AnchorStrategy = ResolvedDeclarationAnchor,
                AnchorConfidence = 1,
                NoChangesDetected = (execution.Result as ModifyResult)?.NoChangesDetected ?? false
            }
        };
    }

    /// <summary>
    /// The exact bytes of an inclusive 1-based line range, inner terminators
    /// included and the last one only on request. False, with an empty slice,
    /// when the range is outside the text.
    /// </summary>
    internal static bool TryGetVerbatimLineSpan(
        string? source,
        int startLine,
        int endLine,
        out string slice,
        bool includeTrailingTerminator = false)
    {
        slice = string.Empty;
        if (string.IsNullOrEmpty(source) || startLine < 1 || endLine < startLine)
        {
            return false;
        }

        // The start line is identified by its first character, which begins
        // exactly one terminator after the previous one, so a request for a
        // line that does not exist cannot match at end-of-file.
        var currentLine = 1;
        // Line 1 begins at offset 0; any later start line stays at -1 until the loop passes the
        // terminator just before it, so -1 means "start not reached".
        var startOffset = startLine == 1 ? 0 : -1;
        var index = 0;

        while (index < source!.Length)
        {
            // A lone '\r', a lone '\n' and a "\r\n" pair each end one line, so text with mixed
            // line endings is still counted line by line.
            var terminator = TerminatorLength(source, index);
            if (terminator == 0)
            {
                index++;
                continue;
            }

            // The end line is recognised by its own terminator, before the counter advances. For
            // source "a\nb\nc" with lines 2-2, the slice is "b", or "b\n" when the trailing
            // terminator is requested.
            if (currentLine == endLine)
            {
                // The end line was reached without ever reaching the start line. The early checks
                // make this rare, but the guard keeps a negative offset out of the slice.
                if (startOffset < 0)
                {
                    return false;
                }

                slice = source[startOffset..(includeTrailingTerminator ? index + terminator : index)];
                return true;
            }

            currentLine++;
            index += terminator;
            // The start offset is recorded only after a terminator has been consumed, so the start
            // points at the first character of the line, never at a terminator.
            if (currentLine == startLine)
            {
                startOffset = index;
            }
        }

        // A final line without a terminator still counts as one line.
        if (currentLine == endLine && startOffset >= 0)
        {
            slice = source[startOffset..];
            return true;
        }

        return false;
    }

    private static int TerminatorLength(string text, int index)
    {
        if (text[index] == '\r')
        {
            // A '\r' at the very end of the text, or one not followed by '\n', counts as a
            // one-character terminator.
            return index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
        }

        return text[index] == '\n' ? 1 : 0;
    }

    /// <summary>
    /// Counts the changed (added or removed) lines of each file, keyed by the
    /// diff's own "+++ " headers. A changed file the diff does not mention is
    /// given the total changed-line count.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> BuildChangedLinesByFile(
        IReadOnlyList<string> changedFiles,
        string? diff,
        int totalChangedLines)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(diff))
        {
            string? currentFile = null;
            // Splitting on '\n' after normalising "\r\n" means a '\r' from a CRLF ending never
            // counts as part of a line.
            foreach (var raw in diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                if (raw.StartsWith("+++ ", StringComparison.Ordinal))
                {
                    // raw[4..] drops the "+++ " header prefix, and the git "a/" or "b/" prefix is
                    // stripped next. For example, "+++ b/src/x.ts" becomes "src/x.ts", which is
                    // normalised so that it matches entries in changedFiles.
                    var normalized = NormalizePath(StripDiffPathPrefix(raw[4..].Trim()));
                    currentFile = normalized;
                    // TryAdd keeps a file that appears in two headers from resetting its count. A
                    // file whose header has no hunk lines is still recorded, with 0 changes.
                    if (!string.IsNullOrWhiteSpace(normalized))
                        result.TryAdd(normalized, 0);
                    continue;
                }

                // Lines before the first "+++ " header are ignored, because there is no file yet
                // to credit them to.
                if (raw.StartsWith("--- ", StringComparison.Ordinal)
                    || raw.StartsWith("@@", StringComparison.Ordinal)
                    || currentFile is null
                    || raw.Length == 0)
                {
                    continue;
                }

                // +/- are always the first character of a diff content line
                // ("+++ "/"--- " headers are handled above).
                if (raw[0] is '+' or '-')
                    result[currentFile] = result.GetValueOrDefault(currentFile) + 1;
            }
        }

        foreach (var file in changedFiles)
        {
            var normalized = NormalizePath(file);
            // Files named in the diff keep their own counts. Each one missing from the diff gets
            // the whole total, so the per-file values can add up to more than totalChangedLines.
            if (!string.IsNullOrWhiteSpace(normalized) && !result.ContainsKey(normalized))
                result[normalized] = totalChangedLines;
        }

        return result;
    }

    private static string StripDiffPathPrefix(string path) =>
        path.StartsWith("a/", StringComparison.Ordinal) || path.StartsWith("b/", StringComparison.Ordinal)
            ? path[2..]
            : path;

    /// <summary>
    /// This mirrors the Generate rule used for investigation, without the changesForbidden or
    /// capability cases. Scaffold and other task types never retrieve.
    /// </summary>
    private static bool ShouldRunCodebaseRetrieval(
        GarneTo.Api.Core.Agent.Models.TaskType taskType,
        string? intentKind)
    {
        return taskType switch
        {
            CoreTaskType.Generate =>
                string.Equals(intentKind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
                || string.Equals(intentKind, "Explain", StringComparison.OrdinalIgnoreCase),
            CoreTaskType.Modify => true,
            CoreTaskType.Plan => true,
            CoreTaskType.Debug => true,
            CoreTaskType.Validate => true,
            CoreTaskType.Refactor => true,
            _ => false
        };
    }
}
