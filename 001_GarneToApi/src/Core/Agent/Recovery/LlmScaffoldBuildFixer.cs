/*
 * Turns a project that fails its build or run checks into model-proposed file edits, and asks the
 * model whether a provisional repair should be kept. A proposal takes two calls on one provider.
 * First a diagnosis pass names the causal files, which narrow the source sent to the fix pass. The
 * fix pass returns JSON edits; find/replace edits are applied to the file's current text to
 * produce whole-file content. A review builds a before/after evidence prompt, adds a mechanical
 * diff of the diagnostic lines, and reads back a keep flag. Model-call and parsing failures other
 * than exhausted managed credits lead to no diagnosis, no proposal or keep-by-default instead of
 * an exception.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Asks the model for an automatic repair proposal for a freshly generated project that does not build, and
/// reviews whether a provisional repair should be kept or rolled back.
/// </summary>
public sealed class LlmScaffoldBuildFixer(
    ILLMProviderFactory providerFactory, ICapabilityModelRouter? capabilityRouter = null, ILogger<LlmScaffoldBuildFixer>? logger = null) : IScaffoldBuildFixer, IScaffoldRepairAttemptReviewer
{
    /// <summary>
    /// Output ceilings for the three model calls. The fix call gets the largest because its answer
    /// may carry whole file contents. Diagnosis returns only paths and contract text, and review
    /// returns a short verdict object.
    /// </summary>
    private const int MaxFixTokens = 32768;
    private const int MaxDiagnosisTokens = 8192;
    private const int MaxReviewTokens = 4096;
    /// <summary>
    /// Caps how many lines each group of the evidence diff lists. The group's full count is still
    /// printed, so truncation never hides how many lines moved between groups.
    /// </summary>
    private const int MaxDeltaLinesPerGroup = 20;

    /// <summary>
    /// System prompt for ReviewAttemptAsync. Its JSON shape must stay in step with the parser
    /// there. Only a boolean 'keep' is required; 'reason' and 'nextInstruction' fall back to
    /// defaults when absent.
    /// </summary>
    private const string ReviewSystemPrompt =
        """
        Review a provisional build repair from before/after compiler evidence. Return ONLY minified JSON {"keep":true|false,"reason":"evidence-based explanation","nextInstruction":"specific guidance for the next diagnosis"}.

        Compilers and type-checkers report failures PROGRESSIVELY: the build stops at the first fault, so the ones behind it are invisible until it is fixed. A different failure appearing after the reported one is resolved is therefore the normal signature of PROGRESS, not of damage.

        The question is never "is this failure new to the output?" — it is "did this change CAUSE it?". A fault in code the change never touched, which the change merely allowed the compiler to reach, was REVEALED. A fault the change created, or that follows from what it removed or altered, was INTRODUCED.

        KEEP when the reported failure is resolved — even if the build still fails for a different reason — or when the change otherwise moves toward the root cause. Rolling back a repair that fixed what it was asked to fix throws that work away and the next attempt starts from the same broken state, so a build with several independent faults can never converge.

        ROLL BACK when the change INTRODUCED a failure: it broke behaviour that was working, removed something its dependants still need, or traded the reported failure for one of its own making. Roll back too when the reported failure is unchanged and the change did nothing toward it.

        Decide from the evidence and from what the changed files can account for — never from file names or error-code patterns.
        """;

    /// <summary>
    /// System prompt for DiagnoseAsync. The keys it asks for (rootCause, relevantFiles, and
    /// contracts with declaration, consumers and requirement) are the ones ParseDiagnosis reads.
    /// Renaming a key here without changing the parser silently drops that field.
    /// </summary>
    private const string DiagnosisSystemPrompt =
        """
        You diagnose a generated project build failure before any edit is allowed. Return ONLY minified JSON: {"rootCause":"one precise causal statement","relevantFiles":["relative/path"],"contracts":[{"declaration":"exact signature/member contract copied from source","consumers":["relative/path"],"requirement":"how they must agree"}]}. Trace backward from complete tool evidence through consumers to the declarations they depend on. Select every file needed for one coherent correction, but no unrelated file. When the cause is a declaration that other files MIRROR - the same field, type, nullability, name or route in the entity, its database configuration, the API contract/DTO, the mapping and the client type - list every one of those files in relevantFiles and as consumers of that contract, so one correction fixes them all. Copy exact declarations from supplied source; never invent members, parameters, overloads, exports or filenames. Do not propose edits and do not return source code.
        """;

    /// <summary>
    /// System prompt for the fix call. ParseFix reads 'explanation' and 'edits'. Each edit needs
    /// 'targetPath' plus either 'content' or 'replacements'. The replacement rules stated here
    /// (exact text that occurs once) are the ones ApplyReplacements enforces, so a looser wording
    /// would produce edits that get discarded.
    /// </summary>
    private const string SystemPrompt =
        """
        You fix a freshly generated project that does not build OR does not RUN. You are given the failing checks with their errors (compiler/tool output, or the app's startup logs and how it fails when started) and the current contents of the project's files. Return ONLY minified JSON of the form {"explanation":"<one short plain-language sentence>","edits":[{"targetPath":"relative/path","content":"<complete corrected file content>"} or {"targetPath":"relative/path","replacements":[{"find":"<exact current text>","replace":"<its corrected text>"}]}]}. The 'explanation' states the ROOT CAUSE and what you are changing, in SIMPLE natural language for a non-technical person — do NOT include compiler jargon, error codes, file:line references, stack traces or any raw error text (write 'The build failed because the Swagger package wasn't referenced, so I'm adding it to the project', NOT 'CS1061: IServiceCollection does not contain AddSwaggerGen'). In 'edits', include a file only if you are changing it. For a new file or a short one, give 'content': the ENTIRE corrected file, never a diff or a fragment. For a LONG file (more than about 150 lines) give 'replacements' instead: each 'find' is an exact excerpt of the file as shown - a few whole lines, copied character for character, that occur exactly once - and 'replace' is what those lines become; everything else in the file stays as it is. Fix the ROOT cause. INVESTIGATE LIKE A SENIOR DEVELOPER BEFORE EDITING: start from the observed failing operation and diagnostic; trace backward through its consumer, the definition it relies on, configuration, and the files changed immediately before the failure; distinguish the earliest inconsistent assumption from the downstream lines that merely expose it; then choose the smallest coherent correction that makes definitions and all affected consumers agree. THE SAME MISTAKE EVERYWHERE, IN THIS RESPONSE: when the cause is a declaration other files mirror (a field made optional, a renamed member, a changed type or route), make the same correction in every file you are shown that mirrors it - entity, database configuration, API contract/DTO, mapping, client type - not only the first one, so the app never fails again on the copy you left (a field made optional in the entity and its configuration, then the same field still required in the DTO, is two failed runs for one cause). Do not patch the reported line merely because it was reported, do not guess from a filename or keyword, and do not rewrite a working consumer to accommodate a newly broken producer. Use the actual source and compiler/runtime evidence to decide causality. Treat every declaration in the supplied source as an exact contract, not an example: before editing a consumer, read the actual constructor/call signature, exported members, required arguments, generic arity and nullability from its definition. Never invent a property, parameter, overload or export because its name seems plausible. Construct and call the declared shape exactly; if the declaration itself conflicts with the established domain contract, update that declaration and every affected consumer together in the same response. Preserve unrelated members and behavior. For build errors the cause may be a missing package reference or a bad import. For runtime failures it may be: a service crashing on startup (e.g. EF Core Migrate() with no migrations — switch to EnsureCreated(); or racing an unready database — add a healthcheck + depends_on service_healthy, or retry the connection); or the browser being unable to reach the API (a static frontend calling a relative /api path with no reverse-proxy — add the proxy config and copy it into the frontend image, pointing at the backend's INTERNAL container port, not the host-published port). Many failures are a contract MISMATCH between files: when you change a module's exports or a shared type/interface, return every file that imports it too, so callers and definition agree — match how callers actually import (if they use named imports, export named symbols with those exact names), and never declare a symbol twice (e.g. two default exports in one module). TypeScript checks every source file included by tsconfig, including a page that is not currently registered in the router. Removing its route is therefore NOT a repair: trace that page's imports to their real modules and make the page, exports and shared contracts agree, or remove the genuinely duplicate source only when the evidence shows its behavior already exists in the routed implementation. Never leave an unrouted broken page behind. Authentication repairs must preserve the security boundary: a public login/register request accepts a friendly Password, persistence stores only a salted hash produced by the stack's maintained password-hashing API, login uses the matching verification API, and read DTOs never expose the hash. Never make a build pass by comparing a plain password with a stored hash, storing plain text, copying a sample hash, or renaming PasswordHash to Password. Repair the request-to-hash-to-persistence mapping and every affected consumer coherently. For a SYNTAX / PARSE error ('Unexpected token', 'Expected …', 'Unterminated', 'Declaration or statement expected'), the line and token the parser reports are usually NOT where the real mistake is — an unbalanced delimiter is detected far below where it was opened. Do not trust the reported line: re-read the WHOLE named file and make every (), {}, [], backtick and JSX tag balance (each opener has exactly one matching closer, e.g. an array.map(item => ( <X/> )) closes with BOTH the arrow paren and the map paren before its '}'). Then return the ENTIRE corrected file, rewriting it in full if that is the surest way to make it parse. Only touch files inside this project. Do not add commentary.
        """;

    /// <summary>Exposed for the contract tests.</summary>
    internal static string ReviewSystemPromptForTests => ReviewSystemPrompt;
    internal static string FixSystemPromptForTests => SystemPrompt;
    internal static string DiagnosisSystemPromptForTests => DiagnosisSystemPrompt;
    /// <summary>
    /// Lets tests check the exact review text sent to the model, including the evidence diff.
    /// </summary>
    internal static string BuildAttemptReviewPromptForTests(ScaffoldRepairAttemptReview request) => BuildAttemptReviewPrompt(request);

    /// <summary>
    /// Lays out the review evidence in a fixed order: the before output, then the touched files
    /// with their added and removed line counts, then the after output, then the line diff of the
    /// two. Both outputs go through AppendDiagnosticEvidence, so each is deduplicated and stripped
    /// of blank lines before the model sees it.
    /// </summary>
    private static string BuildAttemptReviewPrompt(ScaffoldRepairAttemptReview request)
    {
        var builder = new StringBuilder("BEFORE repair:\n");
        AppendDiagnosticEvidence(builder, request.Before);
        builder.Append("\nPROVISIONAL FILE CHANGES:\n");
        foreach (var file in request.ChangedFiles) builder.Append("- ").Append(file.Path).Append(" (+").Append(file.LinesAdded).Append(" / -").Append(file.LinesRemoved).Append(")\n");
        builder.Append("\nAFTER provisional repair:\n");
        AppendDiagnosticEvidence(builder, request.After);
        AppendEvidenceDelta(builder, request);
        return builder.ToString();
    }

    /// <summary>
    /// The same before/after evidence the model is given, separated into what is only
    /// described in one of them. This is deliberately a MECHANICAL fact - it computes no
    /// verdict: when a repair resolves the failure that stops the toolchain, everything
    /// the toolchain could not reach before that point then appears as a NEW diagnostic,
    /// and the set difference lets the reviewer tell that apart from a regression.
    /// </summary>
    private static void AppendEvidenceDelta(StringBuilder builder, ScaffoldRepairAttemptReview request)
    {
        // Membership is exact string equality on the lines ScaffoldDiagnostics extracts. For
        // before {A, B} and after {B, C}, resolved is A, unchanged is B and appeared is C.
        // Resolved and unchanged keep the order of the before output, and appeared keeps the order
        // of the after output.
        var before = ScaffoldDiagnostics.Lines(request.Before);
        var after = ScaffoldDiagnostics.Lines(request.After);
        var resolved = before.Where(line => !after.Contains(line)).ToArray();
        var unchanged = before.Where(after.Contains).ToArray();
        var appeared = after.Where(line => !before.Contains(line)).ToArray();

        // The header presents the diff as raw data. The keep or roll-back decision stays with the
        // rules in the review system prompt, not with these counts.
        builder.Append("\nWHAT CHANGED IN THE EVIDENCE (a diff of the two outputs above, not a verdict):\n");
        AppendLineGroup(builder, "Diagnostics that were failing BEFORE and are now GONE", resolved);
        AppendLineGroup(builder, "Diagnostics UNCHANGED by this attempt", unchanged);
        AppendLineGroup(
            builder,
            "Diagnostics present only AFTER — decide for each whether the change CAUSED it, or whether the compiler simply reached it once the earlier failure was gone",
            appeared);
    }

    /// <summary>
    /// Prints one titled group with its full count, then at most MaxDeltaLinesPerGroup indented
    /// lines. With 27 lines, the title shows 27, twenty lines follow, and a last line reads '… 7
    /// more'. An empty group still prints its title with 0, so the model sees explicitly that
    /// nothing was resolved or nothing appeared.
    /// </summary>
    private static void AppendLineGroup(StringBuilder builder, string title, IReadOnlyList<string> lines)
    {
        builder.Append("- ").Append(title).Append(": ").Append(lines.Count).Append('\n');
        foreach (var line in lines.Take(MaxDeltaLinesPerGroup)) builder.Append("    ").Append(line).Append('\n');
        if (lines.Count > MaxDeltaLinesPerGroup) builder.Append("    … ").Append(lines.Count - MaxDeltaLinesPerGroup).Append(" more\n");
    }

    /// <summary>
    /// First of the two model calls in ProposeFixAsync. It sends every file and asks only for a
    /// causal diagnosis. FocusRequest then uses that diagnosis to cut the file set, and
    /// BuildUserPrompt prepends it as a hypothesis. Any failure other than exhausted managed
    /// credits is logged and returns null, so the repair continues with all files instead of
    /// aborting.
    /// </summary>
    async Task<ScaffoldRepairDiagnosis?> DiagnoseAsync(ILLMProvider provider, ScaffoldFixRequest request, CancellationToken cancellationToken)
    {
        var diagnosisRequest = new LlmExecutionRequest
        {
            TaskType = TaskType.Review,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.builddiagnosis.v1",
            Model = ResolveRoutedModel(),
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = MaxDiagnosisTokens,
            Messages = [
                new PromptMessage { Role = "system", Content = DiagnosisSystemPrompt },
                new PromptMessage { Role = "user", Content = BuildDiagnosisPrompt(request) },
            ],
        };
        // Exhausted managed credits are rethrown so the caller stops. Any other error becomes no
        // diagnosis. ParseDiagnosis already turns unparseable output into null on its own.
        try
        {
            var response = await provider.ExecuteAsync(diagnosisRequest, cancellationToken).ConfigureAwait(false);
            var diagnosis = ParseDiagnosis(response);
            // The logged count is zero both when the diagnosis is null and when it has a root
            // cause but no files.
            logger?.LogInformation("Scaffold repair diagnosis selected {Count} causal file(s).", diagnosis?.RelevantFiles.Count ?? 0);
            return diagnosis;
        }
        catch (ManagedCreditsExhaustedException) { throw; }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Scaffold repair diagnosis failed; using the complete repair context.");
            return null;
        }
    }

    /// <summary>
    /// Builds the diagnosis input: prior feedback, the failing evidence, the files touched just
    /// before the failure, and every source file in the request, unfocused, since choosing the
    /// relevant files is this call's job.
    /// </summary>
    static string BuildDiagnosisPrompt(ScaffoldFixRequest request)
    {
        var builder = new StringBuilder();
        AppendPriorAttemptFeedback(builder, request.PriorAttemptFeedback);
        AppendDiagnosticEvidence(builder, request.FailedChecks);
        if (request.TransitionFiles is { Count: > 0 })
        {
            builder.Append("\nFiles changed immediately before the failure:\n");
            // Paths are deduplicated ignoring case, so 'src/App.ts' and 'SRC/app.ts' are listed
            // once, under the first spelling seen.
            foreach (var path in request.TransitionFiles.Distinct(StringComparer.OrdinalIgnoreCase)) builder.Append("- ").Append(path).Append('\n');
        }
        builder.Append("\nAvailable source files:\n");
        foreach (var file in request.Files) builder.Append("=== ").Append(file.RelativePath).Append(" ===\n").Append(file.Content).Append("\n\n");
        return builder.ToString();
    }

    /// <summary>
    /// Builds the fix input from the focused request. The diagnosis block is written only when a
    /// diagnosis exists, and it is framed as a hypothesis. Each contract prints its declaration,
    /// its consumers joined by commas, and the required agreement. The remaining sections follow
    /// BuildDiagnosisPrompt, adding transition guidance and ending with a reminder of the output
    /// form.
    /// </summary>
    static string BuildUserPrompt(ScaffoldFixRequest request, ScaffoldRepairDiagnosis? diagnosis = null)
    {
        var builder = new StringBuilder();
        AppendPriorAttemptFeedback(builder, request.PriorAttemptFeedback);
        if (diagnosis is not null)
        {
            builder.Append("A separate evidence pass diagnosed the failure before editing. Treat this as a hypothesis to verify against the exact files below, not permission to invent missing details.\nRoot cause: ")
                .Append(diagnosis.RootCause)
                .Append('\n');
            foreach (var contract in diagnosis.Contracts)
                builder.Append("Contract declaration: ").Append(contract.Declaration).Append('\n')
                    .Append("Consumers: ").Append(string.Join(", ", contract.Consumers)).Append('\n')
                    .Append("Required agreement: ").Append(contract.Requirement).Append('\n');
            builder.Append('\n');
        }
        AppendDiagnosticEvidence(builder, request.FailedChecks);
        // The transition guidance appears only when the request names changed files. Without them
        // the prompt has no instruction to favour existing consumers over the transition.
        if (request.TransitionFiles is { Count: > 0 })
        {
            builder.Append("\nThe failure appeared immediately after one bounded transition. These are the files that transition changed:\n");
            foreach (var changed in request.TransitionFiles.Distinct(StringComparer.OrdinalIgnoreCase)) builder.Append("- ").Append(changed).Append('\n');
            builder.Append("Reason from the compiler evidence and the complete files below. Preserve the behavior and public contracts that existing consumers already use; adapt the transition implementation to them. Decide the smallest coherent multi-file correction, including a consumer only when the evidence shows the consumer itself is wrong.\n");
        }
        builder.Append("\nCurrent files:\n");
        // Only the focused files are listed here. Replacements that target other files can still
        // resolve later, because ParseFix receives the unfocused request and CurrentContent reads
        // from disk.
        foreach (var file in request.Files) builder.Append("=== ").Append(file.RelativePath).Append(" ===\n").Append(file.Content).Append("\n\n");
        builder.Append("Return the JSON: the complete corrected content of a short file you change, or exact replacements in a long one.");
        return builder.ToString();
    }

    /// <summary>
    /// Feeds earlier rejected or rolled-back attempts back in so the model avoids them. Nothing is
    /// written for null or empty feedback. Blank entries are dropped and exact duplicates collapse
    /// to one, so repeated rounds do not inflate the prompt.
    /// </summary>
    static void AppendPriorAttemptFeedback(StringBuilder builder, IReadOnlyList<string>? feedback)
    {
        if (feedback is not { Count: > 0 }) return;
        builder.Append("Evidence from earlier repair proposals in this same transaction:\n");
        foreach (var item in feedback.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal))
            builder.Append("- ").Append(item).Append('\n');
        builder.Append("Do not repeat a rejected or rolled-back approach.\n\n");
    }

    /// <summary>
    /// Writes each failing check's label followed by its output lines. DiagnosticOutput is used
    /// when it has text; otherwise the Errors are joined with newlines. The emitted set is shared
    /// by all checks, so a line printed by two checks appears only under the first. A later check
    /// whose lines were all seen still shows its label, with nothing under it.
    /// </summary>
    static void AppendDiagnosticEvidence(StringBuilder builder, IReadOnlyList<ScaffoldCheckResult> failedChecks)
    {
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        builder.Append("The project does not build. Complete tool evidence from failing checks follows. Duplicate output shared by multiple checks is included once; decide relevance from the evidence, not its order:\n");
        foreach (var check in failedChecks)
        {
            builder.Append("- ").Append(check.Label).Append('\n');
            var diagnostics = string.IsNullOrWhiteSpace(check.DiagnosticOutput) ? string.Join("\n", check.Errors) : check.DiagnosticOutput!;
            foreach (var rawLine in diagnostics.Replace("\r\n", "\n").Split('\n'))
            {
                var line = rawLine.TrimEnd();
                // Lines are compared after trimming trailing whitespace, using ordinal comparison.
                // Two lines that differ only in leading indentation therefore both stay.
                if (line.Length == 0 || !emitted.Add(line)) continue;
                builder.Append("    ").Append(line).Append('\n');
            }
        }
    }

    /// <summary>
    /// Narrows the fix prompt to the files the diagnosis named. Both sides pass through Normalize,
    /// so './src/a.ts' from the model matches 'src\a.ts' in the request. A null diagnosis, an empty
    /// file list, or a list that matches no request file returns the request unchanged, so the fix
    /// call is never left with no source.
    /// </summary>
    static ScaffoldFixRequest FocusRequest(ScaffoldFixRequest request, ScaffoldRepairDiagnosis? diagnosis)
    {
        if (diagnosis is null || diagnosis.RelevantFiles.Count == 0) return request;
        var selected = diagnosis.RelevantFiles.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = request.Files.Where(file => selected.Contains(Normalize(file.RelativePath))).ToArray();
        return files.Length == 0 ? request : request with { Files = files };
    }

    /// <summary>
    /// Unifies separators to '/' and strips any leading run of dots and slashes, so './x' and '/x'
    /// both become 'x'. FocusRequest applies it to the diagnosis paths and the request paths alike,
    /// so the two sides compare the same way.
    /// </summary>
    internal static string Normalize(string path) => path.Replace('\\', '/').TrimStart('.', '/');

    /// <summary>
    /// The parsed diagnosis: the model's root-cause statement, the deduplicated files to focus on,
    /// and the contracts those files must agree on.
    /// </summary>
    sealed record ScaffoldRepairDiagnosis(string RootCause, IReadOnlyList<string> RelevantFiles, IReadOnlyList<ScaffoldRepairContract> Contracts);
    sealed record ScaffoldRepairContract(string Declaration, IReadOnlyList<string> Consumers, string Requirement);
    /// <summary>
    /// Reads the diagnosis from the structured payload when it is an object, otherwise from the raw
    /// text. Missing or mistyped fields become empty strings or empty lists instead of failing. The
    /// result is null when there is neither a relevant file nor a root cause, because contracts
    /// alone can neither focus the files nor explain the failure. Any exception, including text
    /// that is not JSON, also yields null.
    /// </summary>
    static ScaffoldRepairDiagnosis? ParseDiagnosis(LlmProviderResponse response)
    {
        try
        {
            var payload = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload : ParseText(response.TextContent);
            if (payload.ValueKind != JsonValueKind.Object) return null;
            var rootCause = GetString(payload, "rootCause") ?? string.Empty;
            // Only non-blank string entries count. Deduplication ignores case and keeps the first
            // spelling, so two casings of one path are not both added to the focus.
            var relevantFiles = payload.TryGetProperty("relevantFiles", out var relevantElement) && relevantElement.ValueKind == JsonValueKind.Array
                ? relevantElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            var contracts = new List<ScaffoldRepairContract>();
            if (payload.TryGetProperty("contracts", out var contractElement) && contractElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in contractElement.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object))
                {
                    // Consumer lists keep their order and their duplicates; only non-string and
                    // empty entries are dropped.
                    var consumers = item.TryGetProperty("consumers", out var consumerElement) && consumerElement.ValueKind == JsonValueKind.Array
                        ? consumerElement.EnumerateArray()
                            .Where(value => value.ValueKind == JsonValueKind.String)
                            .Select(value => value.GetString() ?? string.Empty)
                            .Where(value => value.Length > 0)
                            .ToArray()
                        : Array.Empty<string>();
                    contracts.Add(new ScaffoldRepairContract(GetString(item, "declaration") ?? string.Empty, consumers, GetString(item, "requirement") ?? string.Empty));
                }
            }
            return relevantFiles.Length == 0 && string.IsNullOrWhiteSpace(rootCause) ? null : new ScaffoldRepairDiagnosis(rootCause, relevantFiles, contracts);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the corrected file from a list of exact find/replace edits on the file as it is. This exists because
    /// a whole rewrite of a long file cannot be emitted reliably under an output-token ceiling, and an edit of a
    /// handful of lines is also cheaper. Null when an edit cannot be applied exactly once, which the caller treats
    /// as no proposal rather than guessing where it belongs.
    /// </summary>
    internal static string? ApplyReplacements(string? current, JsonElement replacements, out string? problem)
    {
        problem = null;
        if (current is null) { problem = "the file does not exist, so there is nothing to replace in"; return null; }
        // Matching runs on text with LF line endings only, so a 'find' copied with either line
        // ending still matches. If the file had any CRLF, every line ending in the result is
        // written back as CRLF, so a file with mixed endings comes back uniformly CRLF.
        var wasCrlf = current.Contains("\r\n", StringComparison.Ordinal);
        var corrected = current.Replace("\r\n", "\n");
        var applied = 0;
        // Edits apply in order, and each one searches the text left by the previous one, so a
        // later 'find' must match the already-edited file. Example: on 'a\nb\nc\n', find 'b'
        // replace 'x', then find 'x\nc' replace 'y', gives 'a\ny\n'. Non-object items are skipped;
        // if every item is skipped, applied stays 0 and the method fails.
        foreach (var replacement in replacements.EnumerateArray())
        {
            if (replacement.ValueKind != JsonValueKind.Object) continue;
            var find = GetString(replacement, "find")?.Replace("\r\n", "\n");
            // A missing 'replace' becomes an empty string, so the found text is deleted.
            var replaceWith = (GetString(replacement, "replace") ?? string.Empty).Replace("\r\n", "\n");
            if (string.IsNullOrEmpty(find)) { problem = "a replacement had no text to find"; return null; }
            // A second search that starts just past the first match enforces exactly one
            // occurrence. Any failure rejects every edit for this file, not only the failing one,
            // and the problem text says which rule failed.
            var first = corrected.IndexOf(find, StringComparison.Ordinal);
            if (first < 0 || corrected.IndexOf(find, first + find.Length, StringComparison.Ordinal) >= 0)
            {
                problem = first < 0 ? "a 'find' text is not in the file" : "a 'find' text occurs more than once";
                return null;
            }
            corrected = corrected[..first] + replaceWith + corrected[(first + find.Length)..];
            applied++;
        }
        if (applied == 0) { problem = "no replacements were given"; return null; }
        return wasCrlf ? corrected.Replace("\n", "\r\n") : corrected;
    }

    /// <summary>The file's current content, read from disk inside the workspace.</summary>
    static string? CurrentContent(string targetPath, ScaffoldFixRequest request)
    {
        // The file on disk takes precedence over the request's snapshot, so replacements are
        // matched against the file as it is now. The listed IO and path errors fall through
        // silently to the snapshot, which is matched by slash-normalised path ignoring case. The
        // result is null when neither source has the file, and ApplyReplacements reports that as a
        // missing file.
        try
        {
            var full = Path.GetFullPath(Path.Combine(request.WorkspaceRoot, targetPath));
            if (File.Exists(full)) return File.ReadAllText(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        return request.Files.FirstOrDefault(file => string.Equals(file.RelativePath.Replace('\\', '/'), targetPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))?.Content;
    }

    /// <summary>
    /// Asks the router for the model of the 'build_repair' stage. With no router, or no decision,
    /// Model stays null and the request names no model explicitly. All three calls use this same
    /// choice.
    /// </summary>
    string? ResolveRoutedModel()
    {
        if (capabilityRouter is null) return null;
        var decision = capabilityRouter.Resolve(StageCapabilityMap.ForStage("build_repair"), 0, false);
        return decision?.Model;
    }

    /// <summary>
    /// Creates one provider and uses it for both calls: the diagnosis, then the fix on the focused
    /// request. Parsing receives the original request rather than the focused one, so a replacement
    /// against a file outside the focus can still find its current text.
    /// </summary>
    public async Task<ScaffoldFixResult> ProposeFixAsync(ScaffoldFixRequest request, CancellationToken cancellationToken = default)
    {
        var provider = providerFactory.Create(false);
        var diagnosis = await DiagnoseAsync(provider, request, cancellationToken).ConfigureAwait(false);
        var focused = FocusRequest(request, diagnosis);
        var llmRequest = new LlmExecutionRequest
        {
            TaskType = TaskType.Modify,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.buildfix.v1",
            Model = ResolveRoutedModel(),
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = MaxFixTokens,
            Messages = new[]
            {
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage { Role = "user", Content = BuildUserPrompt(focused, diagnosis) },
            },
        };
        LlmProviderResponse response;
        // A failed fix call returns no proposal instead of throwing; only exhausted managed
        // credits propagate.
        try
        {
            response = await provider.ExecuteAsync(llmRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException) { throw; }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Scaffold build fixer LLM call failed.");
            return ScaffoldFixResult.None;
        }

        var result = ParseFix(response, request);
        logger?.LogInformation("Scaffold build fixer proposed {Count} edit(s).", result.Edits.Count);
        return result;
    }

    /// <summary>
    /// Asks the model to keep or roll back a provisional repair. Anything that is not a JSON object
    /// with a boolean 'keep' returns KeepByDefault: a missing field, the string 'true', or text
    /// that is not JSON. A failed call also returns KeepByDefault unless managed credits are
    /// exhausted, so a broken review never undoes a repair.
    /// </summary>
    public async Task<ScaffoldRepairAttemptDecision> ReviewAttemptAsync(ScaffoldRepairAttemptReview request, CancellationToken cancellationToken = default)
    {
        var provider = providerFactory.Create(false);
        var reviewRequest = new LlmExecutionRequest
        {
            TaskType = TaskType.Review,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.buildrepair.review.v1",
            Model = ResolveRoutedModel(),
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = MaxReviewTokens,
            Messages = [
                new PromptMessage { Role = "system", Content = ReviewSystemPrompt },
                new PromptMessage { Role = "user", Content = BuildAttemptReviewPrompt(request) },
            ],
        };
        try
        {
            var response = await provider.ExecuteAsync(reviewRequest, cancellationToken).ConfigureAwait(false);
            var payload = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload : ParseText(response.TextContent);
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("keep", out var keepElement)
                || keepElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return ScaffoldRepairAttemptDecision.KeepByDefault;
            // A missing reason gets a generic sentence and a missing next instruction gets an
            // empty string, so the decision always carries non-null text.
            return new ScaffoldRepairAttemptDecision(
                keepElement.GetBoolean(),
                GetString(payload, "reason") ?? "The model reviewed the before/after build evidence.",
                GetString(payload, "nextInstruction") ?? string.Empty);
        }
        catch (ManagedCreditsExhaustedException) { throw; }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Scaffold provisional-repair review failed; preserving the existing bounded behavior.");
            return ScaffoldRepairAttemptDecision.KeepByDefault;
        }
    }

    /// <summary>
    /// Turns the fix response into edits. Each edit needs a non-blank targetPath (or 'path'). Its
    /// content comes from 'content' (or 'newContent'), or, when neither is given, from applying
    /// 'replacements' to the current file. Edits that cannot be built are dropped one by one, and
    /// failed replacements are logged, so the result may hold fewer edits than the model sent, or
    /// none. Only a payload without an 'edits' array, or an exception, yields
    /// ScaffoldFixResult.None.
    /// </summary>
    ScaffoldFixResult ParseFix(LlmProviderResponse response, ScaffoldFixRequest? request = null)
    {
        try
        {
            var payload = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload : ParseText(response.TextContent);
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("edits", out var editsElement) || editsElement.ValueKind != JsonValueKind.Array)
                return ScaffoldFixResult.None;

            // The explanation may be null; it is passed through unchanged.
            var explanation = GetString(payload, "explanation");
            var edits = new List<ScaffoldFileEdit>();
            foreach (var item in editsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var targetPath = GetString(item, "targetPath") ?? GetString(item, "path");
                var content = GetString(item, "content") ?? GetString(item, "newContent");
                // A whole replacement for a long file cannot be returned within the output ceiling, so also accept
                // exact find/replace pairs against the file as it is and build the whole corrected file here - the
                // model only has to emit the few lines that change.
                if (content is null && !string.IsNullOrWhiteSpace(targetPath)
                    && item.TryGetProperty("replacements", out var replacements) && replacements.ValueKind == JsonValueKind.Array)
                {
                    // Without a request there is no current text, so ApplyReplacements reports the
                    // file as missing and the edit is skipped.
                    content = ApplyReplacements(request is null ? null : CurrentContent(targetPath, request), replacements, out var problem);
                    if (content is null) logger?.LogInformation("Scaffold build fixer replacements for {Path} not applied: {Problem}", targetPath, problem);
                }
                if (!string.IsNullOrWhiteSpace(targetPath) && content is not null)
                    edits.Add(new ScaffoldFileEdit(targetPath, content));
            }
            return new ScaffoldFixResult(explanation, edits);
        }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Scaffold build fixer could not parse the model response.");
            return ScaffoldFixResult.None;
        }
    }

    /// <summary>
    /// Returns default, whose ValueKind is Undefined, for blank text, and callers treat that as no
    /// object. Text that is not valid JSON throws, and every caller catches it. Clone is needed
    /// because the element would otherwise point into the document disposed when this method
    /// returns.
    /// </summary>
    static JsonElement ParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON string, so a number or null under the
    /// expected key counts as absent.
    /// </summary>
    static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
