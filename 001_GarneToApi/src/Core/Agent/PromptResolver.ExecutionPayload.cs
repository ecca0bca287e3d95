/*
 * Assembles the user-side payload for an execution-mode model call as a string-keyed dictionary
 * whose keys are added only when their inputs carry something. Common fields come first: the task,
 * the objective, the original request, constraints, selected files, investigation findings and
 * memory. Then each task type adds its own block: file excerpts for Fix, a snippet plus a strict
 * search/replace contract for Modify, and output-shape rules for Generate, Explain and Validate. A
 * retry adds the earlier issues and corrective instructions on top. A key written later replaces
 * any earlier value under the same name, so the order of the blocks decides which value the model
 * sees.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    /// <summary>
    /// Builds the dictionary for one execution attempt. isRetry and retryIssues decide whether the
    /// retry keys are added at the end. compactRetryPayload shrinks the snippet and file caps,
    /// drops surrounding context and the diagnostics list, and marks retry_budget_mode.
    /// previousResponse is echoed back only for tasks other than Modify, and is read for symbol
    /// extraction on a Modify ContextMismatch retry.
    /// </summary>
    private object BuildExecutionUserPayload(
        AgentIntent intent,
        CanonicalRequestEnvelope canonicalEnvelope,
        TaskType taskType,
        IReadOnlyList<string> retryIssues,
        string? previousResponse,
        bool isRetry,
        bool compactRetryPayload)
    {
        // Only Modify uses a contract mode. Every other task is pinned to LockedSnippetScopedEdit so the later
        // contractMode checks still have a value, but they only run inside Modify branches.
        var contractMode = taskType == TaskType.Modify
            ? ResolveModifyContractMode(intent)
            : ModifyContractMode.LockedSnippetScopedEdit;
        // Only Modify resolves a current target section, so for every other task
        // currentFileContent below is null and the CURRENT_FILE_CONTEXT and method-shape steps
        // have no text to work on.
        var currentTargetSection = taskType == TaskType.Modify
            ? ResolveCurrentTargetSection(intent)
            : null;
        var currentFileContent = currentTargetSection?.Content;
        // The compact limit is used on shrunken retries; it also feeds the current-file cap
        // further down when the retry is not compact.
        var modifySnippetCharLimit = compactRetryPayload
            ? CompactRetryModifySnippetCharLimit
            : ModifySnippetCharLimit;

        // These four keys are always present; every later key is optional and appears only when
        // its value is non-empty or its task condition holds.
        var payload = new Dictionary<string, object?>
        {
            ["task"] = taskType.ToString().ToLowerInvariant(),
            ["objective"] = SanitizeExecutionInput(intent.Objective),
            ["outputFormat"] = "json",
            ["mode"] = "execution"
        };

        // Falls back to the objective when the raw user input is blank, so for example an empty
        // OriginalInput with objective "add a footer" still yields original_user_request "add a
        // footer".
        var executionInput = SanitizeExecutionInput(
            string.IsNullOrWhiteSpace(intent.OriginalInput)
                ? intent.Objective
                : intent.OriginalInput);
        // A blank result, meaning both inputs were blank, leaves the key out rather than sending
        // an empty string.
        if (!string.IsNullOrWhiteSpace(executionInput))
        {
            payload["original_user_request"] = executionInput;
        }

        if (!string.IsNullOrWhiteSpace(intent.Objective))
        {
            // Sent even when it equals original_user_request, which happens whenever OriginalInput
            // was blank.
            payload["resolved_intent"] = SanitizeExecutionInput(intent.Objective);
        }

        // Constraints are taken from the same input as original_user_request, so they follow the
        // objective fallback too.
        var userConstraints = ExtractUserConstraints(executionInput);
        if (userConstraints.Length > 0)
        {
            payload["user_constraints"] = userConstraints;
        }

        // Backslashes become forward slashes before deduplication, so "src\App.tsx" and
        // "src/app.tsx" collapse into one entry; Distinct keeps the first spelling it meets.
        var selectedFiles = canonicalEnvelope.Scope.ResolvedFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (selectedFiles.Length > 0)
        {
            payload["selected_files"] = selectedFiles;
        }

        // Only Fix receives raw file contents here; other tasks get files through sections,
        // snippets or context_files.
        if (taskType == TaskType.Fix)
        {
            // For a fix the model needs to READ the code it is going to anchor
            // search blocks against, so lead with the actual contents of the
            // candidate source files.
            var candidatePaths = new List<string>(selectedFiles);
            // The order of candidates sets priority because at most three files are fed: selected
            // files first, then the active file, then the intent's target path, then paths from
            // relevant sections.
            if (!string.IsNullOrWhiteSpace(canonicalEnvelope.Scope.ActiveFile))
            {
                candidatePaths.Add(canonicalEnvelope.Scope.ActiveFile!);
            }
            if (!string.IsNullOrWhiteSpace(intent.TargetPath))
            {
                candidatePaths.Add(intent.TargetPath!);
            }
            candidatePaths.AddRange(intent.RelevantSections
                .Select(section => section.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!));

            // fedSeen deduplicates across all four candidate sources after slash normalisation and
            // ignores case, so a path repeated in several sources is read once.
            var fedFiles = new List<Dictionary<string, object?>>();
            var fedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawPath in candidatePaths)
            {
                var path = rawPath.Replace('\\', '/');
                // A skipped duplicate or blank path does not use up one of the three slots.
                if (string.IsNullOrWhiteSpace(path) || !fedSeen.Add(path))
                {
                    continue;
                }
                // A file that reads as null or empty is skipped without using a slot, so a later
                // candidate can take its place.
                var content = TryReadWorkspaceFile(NormalizePath(path));
                if (string.IsNullOrEmpty(content))
                {
                    continue;
                }
                // A file within the cap is fed whole. A larger file is fed as a
                // bounded excerpt, centred on a start line the investigation
                // extracted from it when there is one, otherwise from its head.
                var treatAsFull = content.Length <= 16000;
                // A file fed whole keeps startLine 1, so excerptStartLine is 1 for every
                // non-truncated entry.
                var startLine = 1;
                if (!treatAsFull)
                {
                    // Picks the smallest positive StartLine among relevant sections whose
                    // normalised path matches this file ignoring case; DefaultIfEmpty(0) makes the
                    // result 0 when no section supplies one, which selects the head excerpt.
                    var anchorLine = intent.RelevantSections
                        .Where(section => !string.IsNullOrWhiteSpace(section.Path)
                            && string.Equals(NormalizePath(section.Path!), NormalizePath(path), StringComparison.OrdinalIgnoreCase)
                            && section.StartLine.HasValue
                            && section.StartLine.Value > 0)
                        .Select(section => section.StartLine!.Value)
                        .DefaultIfEmpty(0)
                        .Min();
                    // Line endings are unified before splitting so CRLF files count lines the same
                    // way as LF files; the excerpt is rejoined with LF only.
                    var lines = content
                        .Replace("\r\n", "\n")
                        .Split('\n', StringSplitOptions.None);
                    // Average characters per line, kept at least 1 to avoid dividing by zero; for
                    // 40,000 characters over 1,000 lines this is 40.
                    var avgLineChars = Math.Max(1, content.Length / Math.Max(1, lines.Length));
                    // Sizes the window to roughly 16,000 characters of average lines, with a floor
                    // of 80 lines; the 40-character example gives 16000/40 = 400 lines.
                    var windowLines = Math.Max(
                        80,
                        16000 / avgLineChars);
                    // Centre the window on the REAL matched line (minus a couple of
                    // lines of context above) when the discovery step supplied one,
                    // so the edit target is guaranteed to be in the window. With no
                    // known anchor, fall back to the head excerpt.
                    var centeredStart = anchorLine > 0
                        ? Math.Max(0, anchorLine - 1 - (windowLines / 2))
                        : 0;
                    centeredStart = Math.Min(centeredStart, Math.Max(0, lines.Length - windowLines));
                    // centeredStart is a zero-based index into lines, so one is added to report a
                    // one-based line number.
                    startLine = centeredStart + 1;
                    content = string.Join("\n", lines.Skip(centeredStart).Take(windowLines));
                    // Lines inside the window can be longer than the file-wide average, so the
                    // joined excerpt may still exceed 16,000 characters; the hard cut keeps its
                    // beginning and drops the tail.
                    if (content.Length > 16000)
                    {
                        content = content.Substring(0, 16000);
                    }
                }
                // truncated is true for any file over 16,000 characters, even when the cut excerpt
                // happens to show most of it.
                fedFiles.Add(new Dictionary<string, object?>
                {
                    ["path"] = path,
                    ["content"] = content,
                    ["truncated"] = !treatAsFull,
                    ["excerptStartLine"] = startLine
                });
                // Stops after three fed files; later candidates are not read at all.
                if (fedFiles.Count >= 3)
                {
                    break;
                }
            }
            if (fedFiles.Count > 0)
            {
                payload["target_files"] = fedFiles;
                // This rule tells the model what truncated and excerptStartLine mean, so its keys
                // and wording must stay in step with the entry keys built above.
                payload["target_files_rule"] = "target_files holds the current content of the files you may edit. Base every edit on this exact text — copy identifiers, casing, and surrounding lines verbatim so your change anchors to the real code. Never invent or rename variables that are not present here. IMPORTANT: an entry with \"truncated\": true is only an EXCERPT of a larger file, beginning at its \"excerptStartLine\" — the file continues before and after it. For such a file you MUST emit small targeted search/replace edits against lines shown here; NEVER rewrite or replace the whole file, because everything outside the excerpt would be destroyed.";
            }
        }

        // Built for every task type from the intent's relevant sections; it is separate from the
        // sections key written further down.
        var investigationFindings = BuildInvestigationFindings(intent.RelevantSections);
        if (investigationFindings.Length > 0)
        {
            payload["investigation_findings"] = investigationFindings;
        }

        // The memory query takes the task type, so the same intent can return different context
        // for different tasks.
        var memoryContext = QueryMemoryForIntent(intent, taskType);
        if (memoryContext.Count > 0)
        {
            payload["memory_context"] = memoryContext;
        }

        // Enterprise UI standard for "simple/plain/style this app" requests: every
        // generated app ships BOTH light + dark themes, a real icon library, and
        // real (rendering) imagery — the things models otherwise omit when the user
        // doesn't explicitly ask. These are defaults for restyle/generate-with-style,
        // not something the user must spell out each time.
        if (IsUiRestyleRequest(executionInput) || IsUiRestyleRequest(intent.Objective))
        {
            // Both the execution input and the objective are checked, so a restyle phrasing in
            // either one adds the directive.
            payload["ui_style_directive"] =
                @"APPLY THE ENTERPRISE UI STANDARD BY DEFAULT — even if the request does not explicitly ask for icons, images, theming or 'enterprise' styling, produce all of the following: (1) THEME — ship BOTH a light and a dark theme driven by CSS variables / design tokens, with a visible toggle that re-themes the WHOLE app; both themes must be coherent and readable (never white-on-white or black-on-black), and the choice should persist. (2) ICONS — wire a REAL icon library as an actual dependency (e.g. lucide-react, @phosphor-icons/react, react-icons or heroicons for web; the platform's native icon set otherwise) and use purposeful icons on nav items, stat/metric cards, buttons and row actions. Icons MUST actually render — prefer inline SVG or a properly-installed icon package over an icon font that may fail to load; never leave empty/missing-glyph boxes. (3) IMAGERY — include real, RENDERING imagery: user avatars, a logo / brand mark, and illustrative or empty-state art. NEVER reference local image paths that do not exist (e.g. an <img> pointing at /images/x.jpg that 404s). Use inline SVG, data-URIs, or a reliable generator/service (for example https://api.dicebear.com/9.x/avataaars/svg?seed=NAME for avatars) so every image renders on a fresh install. (4) LAYOUT & POLISH — BUILD THE UI THE REQUEST DESCRIBES; do NOT impose a generic admin dashboard on an app that is not one. ONLY when the app is genuinely a data / admin / analytics dashboard should you add an enterprise shell (a sidebar with icon navigation + a top bar + a content area), KPI/stat cards, charts or visualizations, and data tables with row actions. For a single-purpose app — a board (e.g. kanban), an editor, a tracker, a notes / chat / todo app, a calendar, a game, a form or a landing page — build ITS specific primary screen as the main experience and do NOT add KPI/stat cards, charts, a generic data table, or a sidebar of unrelated sections it did not ask for. For ANY app keep consistent spacing, elevation, corner radius and a coherent color system, comfortable whitespace and clear visual hierarchy, and make the layout responsive. Aim for a UI you would put in a product screenshot. ";
        }

        // The rule key is written only together with ide_action, so the model never gets the rule
        // without the metadata it refers to.
        var ideActionPayload = BuildIdeActionPayload(intent.IdeAction);
        if (ideActionPayload is not null)
        {
            payload["ide_action"] = ideActionPayload;
            payload["ide_action_rule"] = "Use ide_action context as authoritative interaction metadata. Respect captured selection/symbol boundaries when present.";
        }

        // The editor's active file wins over the intent's target path when both are set.
        if (!string.IsNullOrWhiteSpace(canonicalEnvelope.Scope.ActiveFile))
        {
            payload["path"] = canonicalEnvelope.Scope.ActiveFile;
        }
        else if (!string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            payload["path"] = intent.TargetPath;
        }

        // In a patch-batch Modify run the target snippet, and with it the surrounding context, is
        // left out; the modify contract keys are still sent.
        var isPatchBatchModifyExecution = taskType == TaskType.Modify &&
            IsPatchBatchExecution(intent);

        if (taskType == TaskType.Modify)
        {
            // This resolver is separate from ResolveCurrentTargetSection above; the snippet comes
            // from this section, while CURRENT_FILE_CONTEXT uses the other one.
            var targetSection = ResolveModifyTargetSection(intent);
            if (targetSection is not null && !isPatchBatchModifyExecution)
            {
                // The snippet is bounded by the compact or normal limit chosen at the top.
                payload["target_snippet"] = BuildModifyTargetSnippetPayload(
                    targetSection,
                    modifySnippetCharLimit);

                if (contractMode == ModifyContractMode.LockedSnippetScopedEdit)
                {
                    // Surrounding context is only added in LockedSnippetScopedEdit mode, and never on a compact
                    // retry.
                    var surroundingContext = compactRetryPayload
                        ? null
                        : BuildModifySurroundingContextPayload(intent, targetSection);
                    if (surroundingContext is not null)
                    {
                        payload["surrounding_context"] = surroundingContext;
                    }
                }
            }
        }

        // Modify leaves out sections whose Purpose is current_file_context, compared ignoring
        // case; other tasks keep every section.
        if (taskType == TaskType.Modify && intent.RelevantSections.Count > 0)
        {
            payload["sections"] = intent.RelevantSections
                .Where(section => !string.Equals(
                    section.Purpose,
                    "current_file_context",
                    StringComparison.OrdinalIgnoreCase))
                .Select(section => BuildSectionPayload(section, taskType))
                .ToArray();
        }
        else if (taskType != TaskType.None && intent.RelevantSections.Count > 0)
        {
            // TaskType.None gets no sections key even when relevant sections exist.
            payload["sections"] = intent.RelevantSections.Select(section => BuildSectionPayload(section, taskType)).ToArray();
        }

        // Multi-file list — one entry per code file the IDE resolved into scope
        // (primary target file plus every extra file the user named or the
        // request implied). Skipped for none/modify — modify has its own
        // single-target snippet contract.
        var contextFiles = taskType == TaskType.Modify
            || taskType == TaskType.None
            ? Array.Empty<object>()
            : BuildContextFilesPayload(intent, taskType);

        // The rules go out only alongside a non-empty context_files list, so the model is not told
        // about entries that are absent.
        if (contextFiles.Length > 0)
        {
            payload["context_files"] = contextFiles;
            // The rules name current_file and related_file entries, so they rely on those labels
            // in BuildContextFilesPayload's output.
            payload["context_file_rules"] = new[]
            {
                "Use current_file first when making decisions.",
                "Use related_file entries only as lightweight structural hints.",
                "Do not assume related file contents are available.",
                "Rely on listed symbols only when they are relevant to the objective."
            };
        }

        // Diagnostics are built from a copy of the intent that carries the envelope's diagnostics
        // and resolved files; the active file and dependency impact from the envelope take
        // precedence, and the intent's own values are used when those are null.
        var diagnosticsIntent = CloneIntent(
            intent,
            canonicalEnvelope.Scope.Diagnostics,
            canonicalEnvelope.Scope.ResolvedFiles,
            canonicalEnvelope.Scope.ActiveFile ?? intent.TargetPath,
            canonicalEnvelope.Scope.DependencyImpact ?? intent.DependencyImpact);
        // Modify sends at most 8 diagnostics on a compact retry, or the Modify limit otherwise,
        // errors and warnings only. Other tasks send up to 80, informational ones included.
        var workspaceDiagnostics = BuildWorkspaceDiagnosticsPayload(
            diagnosticsIntent,
            taskType == TaskType.Modify
                ? compactRetryPayload ? ModifyRetryDiagnosticsMaxItems : ModifyDiagnosticsMaxItems
                : 80,
            includeInformationalDiagnostics: taskType != TaskType.Modify);
        // A compact retry never sends the diagnostics list, but it still marks retry_budget_mode
        // so the model knows the context was cut down.
        if (workspaceDiagnostics.Length > 0)
        {
            if (!compactRetryPayload)
            {
                payload["workspace_diagnostics"] = workspaceDiagnostics;
                payload["diagnostic_rules"] = new[]
                {
                    "Prioritize errors before warnings and informational diagnostics.",
                    "Prioritize diagnostics that belong to targetPath and discovered files first.",
                    "When diagnostics already identify exact files, avoid introducing edits in unrelated files.",
                    "Use diagnostics as constraints for planning and execution decisions."
                };
            }
            else
            {
                payload["retry_budget_mode"] = "compact";
            }
        }
        else if (compactRetryPayload)
        {
            // Set even when there were no diagnostics, so every compact retry carries the marker
            // whichever branch it takes.
            payload["retry_budget_mode"] = "compact";
        }

        // Operation-batch context for the current Modify execution slice.
        // No planner input mutation: these are metadata-only fields.
        if (taskType == TaskType.Modify &&
            intent.OperationBatchIndex.HasValue &&
            intent.OperationBatchTotal.HasValue)
        {
            // Index and total are sent only as a pair; one without the other adds neither.
            payload["operation_batch_index"] = intent.OperationBatchIndex.Value;
            payload["operation_batch_total"] = intent.OperationBatchTotal.Value;
        }

        if (taskType == TaskType.Modify && intent.CurrentOperationBatch.Count > 0)
        {
            // The same batch object is placed under two keys, and the non-Modify execution never
            // receives either.
            payload["current_operation_batch"] = intent.CurrentOperationBatch;
            payload["selected_plan"] = intent.CurrentOperationBatch;
        }

        // The count is sent whenever it has a value, independent of whether the batch index and
        // total are present.
        if (taskType == TaskType.Modify && intent.PendingOperationCount.HasValue)
        {
            payload["pending_operation_count"] = intent.PendingOperationCount.Value;
        }

        // Modify-specific contract fields to keep the model within the allowed file/search boundary.
        if (taskType == TaskType.Modify)
        {
            // The enum name is sent verbatim, so renaming a ModifyContractMode member changes what
            // the model is told.
            payload["modify_contract_mode"] = contractMode.ToString();
            payload["execution_goal"] = BuildModifyExecutionGoal(contractMode);
            payload["scope"] = BuildModifyScopeInstruction(contractMode);
            payload["boundary"] = BuildModifyBoundaryInstruction(contractMode);
            payload["llm_instruction"] = BuildModifyLlmInstruction(contractMode);
            payload["removal_rule"] =
                "Deleting a declaration means deleting everything that refers to it, " +
                "in the SAME change: its imports, its JSX elements or call sites, and " +
                "any state, props or handlers that existed only to serve it. " +
                "Removing the declaration alone leaves the project uncompilable, " +
                "which is not a completed deletion. " +
                "If a reference lives in a file you were not given, say so plainly in " +
                "your summary rather than deleting the declaration and leaving the " +
                "reference dangling.";

            // Only the locked mode confines edits to target_snippet; any other mode allows edits
            // anywhere in the one target file and adds guidance on small insertion anchors.
            if (contractMode == ModifyContractMode.LockedSnippetScopedEdit)
            {
                payload["modify_output_contract"] =
                    "Return exactly one JSON object in this shape: " +
                    "{\"edits\":[...]}. " +
                    "Each edit must contain targetPath, search, and replace. " +
                    "All edits must target only the locked target_snippet file. " +
                    "Do not return content, updated_code, fileContent, code, replacement_file, response wrappers, or any other top-level field.";
                payload["search_replace_rule"] =
                    "Every search block must be copied exactly from target_snippet.content and each replace block must only transform that matched local block. " +
                    "All edits together must stay within the locked target_snippet. " +
                    "Do not abbreviate method bodies, do not replace sections with // ..., and do not synthesize a shorter search block.";
            }
            else
            {
                payload["modify_output_contract"] =
                    "Return exactly one JSON object in this shape: " +
                    "{\"edits\":[...]}. " +
                    "Each edit must contain targetPath, search, and replace. " +
                    "All edits must target only this file.";
                payload["search_replace_rule"] =
                    "Every search block must be copied exactly from the current target file content for the local block being edited. " +
                    "For insertions, search the smallest exact anchor block possible, usually one existing statement or 2-5 lines, and replace it with the same anchor plus the inserted line. " +
                    "Do not abbreviate code, do not use placeholders such as // ... or ... . " +
                    "Each replace block must only transform that exact searched block. " +
                    "Do not reformat unchanged lines.";
            }

            payload["edit_requirement"] = BuildModifyEditRequirement(contractMode);
            payload["response_size_goal"] =
                "Reduce response size. Return only minimal required edits. " +
                "Prefer small search/replace blocks. Avoid redundant code and unchanged surrounding content unless required for uniqueness.";
            payload["edit_size_limit"] = BuildModifyEditSizeLimit(contractMode);
            payload["edit_count_requirement"] = BuildModifyEditCountRequirement(contractMode);
            payload["change_requirement"] =
                "The edits array must produce real changes inside the provided boundary. Never return identical search and replace.";

            // This uses the same index-and-total test as the batch metadata above, so the rule
            // appears exactly when operation_batch_index does.
            if (intent.OperationBatchIndex.HasValue && intent.OperationBatchTotal.HasValue)
            {
                payload["batch_execution_rule"] =
                    "Implement only the current operation batch. Do not implement pending operations in this response.";
            }

            // Lists the outputs the edit parser is meant to reject, matching the {"edits":[...]}
            // contract and its ban on any other top-level property.
            payload["forbidden_output"] = new[]
            {
                "Plan steps.",
                "Full file content.",
                "Large single edit that performs multiple independent insertions.",
                "Replacement blocks that reindent or reformat unchanged existing code.",
                "Large code blocks copied as replacements.",
                "Whole-method rewrites.",
                "Redundant unchanged surrounding code.",
                "Placeholder snippets like // ... or ...",
                "Markdown fences.",
                "Any top-level property other than edits.",
                "Any explanatory text outside JSON."
            };
            payload["forbidden_targeting"] = new[]
            {
                "Do not omit targetPath.",
                "Do not omit search or replace.",
                "Do not emit anchor objects or operation fields.",
                "Do not emit positions, line numbers, offsets, or insertion instructions.",
                "Do not emit partial snippets or inferred snippets not present in the provided file content.",
                "Do not rely on guessed or partial matches.",
                "Do not target more than one file in a single response."
            };

            // Facts are derived from the intent and added only when the result has at least one
            // entry.
            var currentFileFacts = BuildCurrentFileFactsPayload(intent);
            if (currentFileFacts.Count > 0)
            {
                payload["CURRENT_FILE_FACTS"] = currentFileFacts;
            }

            // currentFileContent comes from ResolveCurrentTargetSection, not from the snippet's
            // section, so this can be present even in patch-batch runs where the snippet was left
            // out.
            if (!string.IsNullOrWhiteSpace(currentFileContent))
            {
                // A patch merge carries more than one file's content and gets
                // its own larger cap.
                var isMergedPatchContext = string.Equals(
                    currentTargetSection?.Source,
                    "patch_batch_executor",
                    StringComparison.OrdinalIgnoreCase);
                // Compact retries use the retry budget; otherwise the file is shown
                // up to the larger of the snippet and file-context limits.
                var currentFileCap = compactRetryPayload
                    ? CompactRetryModifySnippetCharLimit
                    : isMergedPatchContext
                        ? Math.Max(CurrentFileContextCharLimit, 90000)
                        : Math.Max(modifySnippetCharLimit, CurrentFileContextCharLimit);
                // truncated compares the untrimmed length with the cap. With a merged patch and a
                // CurrentFileContextCharLimit below 90,000, a 100,000-character file gets a cap of
                // 90,000 and is flagged as truncated.
                payload["CURRENT_FILE_CONTEXT"] = new Dictionary<string, object?>
                {
                    ["file"] = currentTargetSection?.Path ?? intent.TargetPath,
                    ["contentHash"] = currentTargetSection?.ContentHash,
                    ["content"] = Trim(currentFileContent, currentFileCap, true),
                    ["truncated"] = currentFileContent.Length > currentFileCap
                };
            }

            // The last two rules point at the fallback object defined next and at
            // CURRENT_FILE_CONTEXT.truncated, so those key names must stay in step.
            payload["anti_hallucination_rules"] = new[]
            {
                "You must edit only code that exists in CURRENT_FILE_CONTEXT.",
                "Do not invent classes, methods, fields, usings, entities, or DbContext types.",
                "Do not introduce symbols that do not appear in CURRENT_FILE_CONTEXT unless explicitly requested.",
                "Do not add constructor injection to a class that currently only exposes static methods unless explicitly requested.",
                "Do not introduce new constructor parameters, dependency wiring, or call-site changes unless explicitly requested or clearly required by the existing file pattern.",
                "Every search block must be copied exactly from CURRENT_FILE_CONTEXT.",
                "Never return an edit based on an imagined file shape.",
                "If the code you need to anchor against is not in CURRENT_FILE_CONTEXT, return the fallback_when_anchor_missing response. That is a CORRECT and expected answer, not a failure to follow instructions — it is always better than an edit built on a guess, which cannot be applied and costs the whole attempt.",
                "If CURRENT_FILE_CONTEXT.truncated is true, you are seeing only part of the file. Anchor only inside what you can actually see, or use the fallback."
            };
            // Gives the model an exact object to return when it cannot find an anchor, so this
            // refusal has a fixed shape that can be recognised.
            payload["fallback_when_anchor_missing"] = new Dictionary<string, object?>
            {
                ["status"] = "cannot_apply",
                ["failureType"] = "PatchAnchorNotFound",
                ["message"] = "Required anchor was not found in the current file."
            };
            // Sent for every Modify execution, whatever the contract mode.
            payload["structured_patch_preference"] = new[]
            {
                "Prefer a small number of localized edits that stay within existing method or type boundaries when possible.",
                "Prefer editing existing code in place over introducing new surrounding structure unless the request requires it.",
                "Do not generate full-file replacement unless explicitly asked.",
                "Do not replace class declaration or constructor unless requested."
            };
        }

        // Explain never passes the inner Generate test, so it always takes the else branch and is
        // given the file-content goal.
        if (taskType is TaskType.Generate or TaskType.Explain)
        {
            // When the policy asks for structured blocks, the goal and forbidden outputs switch to
            // the block schema and include a worked narration sequence.
            if (taskType == TaskType.Generate && GenerateResponseContractPolicy.RequiresStructuredBlocks(taskType, intent))
            {
                payload["execution_goal"] = "Return a direct-answer/tutorial response using the structured block schema. Do not return a plan.";
                // The shape string and block types listed here define the response schema the
                // answer is expected to follow.
                payload["direct_answer_contract"] = new[]
                {
                    "Use shape: {\"mode\":\"direct_answer | tutorial\",\"title\":\"...\",\"blocks\":[...]}",
                    "Explanation content must be emitted only via block types: paragraph, heading, list, table, note.",
                    "Use a table block when the answer compares items across the same attributes (a comparison, a matrix, options with prices or features): {\"type\":\"table\",\"columns\":[\"\",\"A\",\"B\"],\"rows\":[[\"Attribute\",\"A's value\",\"B's value\"]]}. Every row has one cell per column, in column order; cells are plain text and may use **bold** or `code`.",
                    "You may include narration blocks using type=narration with tone=ack|transition|wrap_up for concise framing.",
                    "Code examples must be emitted only via type=code blocks with explicit language, title, description, and content.",
                    "Never mix prose and code inside one raw string blob.",
                    "Never serialize raw arrays/objects as user-visible text.",
                    "Never embed JSON inside paragraph, heading, list items, or note text.",
                    "Narration must be concise and professional: short acknowledgment, short transition into answer, optional short wrap-up."
                };
                // A fixed example that shows the model one ack, heading, transition, code and
                // wrap_up ordering; its content is illustration only, unrelated to the request.
                payload["narration_sequence_example"] = new object[]
                {
                    new Dictionary<string, object?>
                    {
                        ["type"] = "narration",
                        ["tone"] = "ack",
                        ["text"] = "I understand the request."
                    },
                    new Dictionary<string, object?>
                    {
                        ["type"] = "heading",
                        ["text"] = "Polymorphism in C++"
                    },
                    new Dictionary<string, object?>
                    {
                        ["type"] = "narration",
                        ["tone"] = "transition",
                        ["text"] = "Here is a concise explanation followed by examples."
                    },
                    new Dictionary<string, object?>
                    {
                        ["type"] = "code",
                        ["language"] = "cpp",
                        ["title"] = "Single inheritance example",
                        ["description"] = "Basic example of inheritance",
                        ["content"] = "#include <iostream>\\n..."
                    },
                    new Dictionary<string, object?>
                    {
                        ["type"] = "narration",
                        ["tone"] = "wrap_up",
                        ["text"] = "If helpful, I can provide a multi-file project variant next."
                    }
                };
                // This replaces nothing from Modify because the two blocks are guarded by
                // different task types.
                payload["forbidden_output"] = new[]
                {
                    "Plan steps.",
                    "A steps property.",
                    "Executor or planner metadata.",
                    "A top-level content string blob mixing prose and code."
                };
            }
            else
            {
                // Used for Generate without structured blocks and for every Explain request.
                payload["execution_goal"] = "Return file content for the requested target. Do not return a plan.";
                payload["forbidden_output"] = new[]
                {
                    "Plan steps.",
                    "A steps property.",
                    "Executor or planner metadata."
                };
            }
        }

        if (taskType == TaskType.Validate)
        {
            // Validate gets a single goal and forbidden list; it has no file, snippet or edit
            // contract keys of its own.
            payload["execution_goal"] = "Return a validation result only. Do not return a plan.";
            payload["forbidden_output"] = new[]
            {
                "Plan steps.",
                "A steps property.",
                "Execution or planning actions."
            };
        }

        if (taskType is TaskType.Fix or TaskType.Analyze or TaskType.Explain)
        {
            // Explain can receive both this style and the Generate/Explain goal, as the two
            // conditions overlap.
            payload["execution_narration_style"] =
                "When textual narration is included, keep it compact and action-oriented. " +
                "Example: \"I found 2 relevant files. I'll show the first diff for review.\"";
        }

        // Retry keys are added only when the call is a retry and at least one issue was recorded;
        // a retry with no issues adds none of them.
        if (isRetry && retryIssues.Count > 0)
        {
            // Only the first four issues in list order are sent, which keeps the retry payload
            // bounded.
            payload["issues"] = retryIssues.Take(4).ToArray();

            if (taskType == TaskType.Modify)
            {
                // Sent on every Modify retry with issues, even when no issue mentions a missing
                // search block.
                payload["retry_corrections"] = new[]
                {
                    "The previous search block was not found in the current file.",
                    "Use the current file and method signatures exactly as provided in context.",
                    "Do not invent types, methods, namespaces, frameworks, or data models that are not present in the current file.",
                    "Keep logging edits inside the existing method body and avoid constructor/DI shape changes unless explicitly requested.",
                    "When a method does not have a logger object in scope, use the language's standard console output (e.g. Console.WriteLine, console.log, print, echo, System.out.println) as a lightweight fallback instead of adding new parameters or changing the method signature."
                };

                // Issue kinds are found by substring match ignoring case, so any issue text
                // containing "ContextMismatch" triggers this block.
                if (retryIssues.Any(issue =>
                        issue.Contains("ContextMismatch", StringComparison.OrdinalIgnoreCase)))
                {
                    // Both helpers get the current file text, which can be null when no current
                    // target section was resolved.
                    var methodShape = ResolveCurrentMethodShape(currentFileContent);
                    var outOfContextSymbols = ExtractOutOfContextSymbols(previousResponse, currentFileContent);
                    payload["PREVIOUS_FAILURE"] = new Dictionary<string, object?>
                    {
                        ["failureType"] = "ContextMismatch",
                        ["reason"] = "previous search block was not found in current file"
                    };
                    if (!string.IsNullOrWhiteSpace(methodShape))
                    {
                        payload["CURRENT_METHOD_SHAPE"] = methodShape;
                    }

                    if (outOfContextSymbols.Length > 0)
                    {
                        // DO_NOT_USE is set only when extraction found something, so an empty list
                        // is never sent.
                        payload["DO_NOT_USE"] = outOfContextSymbols;
                    }

                    payload["REQUIRED_APPROACH"] = new[]
                    {
                        "Insert logging statements inside existing target method body/bodies.",
                        "Do not change class constructors or method signatures unless explicitly requested."
                    };
                }

                if (retryIssues.Any(issue =>
                        issue.Contains("InventedSymbolViolation", StringComparison.OrdinalIgnoreCase)))
                {
                    // When issues name both failure kinds, these writes replace the
                    // ContextMismatch values of PREVIOUS_FAILURE, DO_NOT_USE and
                    // REQUIRED_APPROACH, because this block runs second.
                    payload["PREVIOUS_FAILURE"] = new Dictionary<string, object?>
                    {
                        ["failureType"] = "InventedSymbolViolation",
                        ["reason"] = "previous response introduced symbols not present in current file"
                    };
                    payload["DO_NOT_USE"] = new[]
                    {
                        "Microsoft.Extensions.Logging",
                        "ILogger",
                        "ILogger<T>",
                        "constructor injection",
                        "method signature changes",
                        "call-site changes"
                    };
                    payload["REQUIRED_APPROACH"] = new[]
                    {
                        "Prefer the language's standard console output (e.g. Console.WriteLine, console.log, print, echo, System.out.println) inside the existing method.",
                        "Do not introduce ILogger or new using dependencies for this logging request.",
                        "Do not change class constructors or method signatures."
                    };
                }
            }

            // A parse failure is detected from either of two phrases in any issue, compared
            // ignoring case.
            var hasJsonIssue = retryIssues.Any(issue =>
                issue.Contains("invalid JSON", StringComparison.OrdinalIgnoreCase) ||
                issue.Contains("could not be parsed", StringComparison.OrdinalIgnoreCase));
            if (taskType == TaskType.Modify)
            {
                // Modify always gets a retry instruction, shaped by the contract mode and told
                // whether the JSON failed; other tasks get one only when the JSON failed.
                payload["retry_instruction"] = BuildModifyRetryInstruction(contractMode, hasJsonIssue);
            }
            else if (hasJsonIssue)
            {
                payload["retry_instruction"] = "Previous response was invalid JSON. Return strictly valid JSON.";
            }

            if (taskType != TaskType.Modify && !string.IsNullOrWhiteSpace(previousResponse))
            {
                // Modify never echoes its previous response; other tasks see at most its first
                // 1,200 characters, as bounded by Trim.
                payload["previous"] = Trim(previousResponse!, 1200, false);
            }
        }

        // The dictionary is returned as object. Keys whose conditions failed are absent rather
        // than null, except CURRENT_FILE_CONTEXT's file and contentHash values, which may be null.
        return payload;
    }
}
