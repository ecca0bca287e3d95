/*
 * Turns one JSON decision from the model into typed pieces: an action, tool or final answer, a
 * reproduction recipe, a symptom source, cause candidates, evidence rows and candidate areas. Each
 * parser returns an empty or null result for a missing or wrongly typed field rather than failing.
 * MergeEvidence and MergeHypotheses fold freshly parsed rows into the caller's running lists in
 * place. The remaining members decide when a Fix should be held back before it finalises, and
 * write the message the model is shown: evidence naming files the conclusion never mentions, or
 * every read sitting in one top-level area of a workspace that has several. A confirmed candidate
 * in the CandidateLedger turns both checks off.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using GarneTo.Cloud.ModelGateway;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Safety;
using GarneTo.Api.Core.Agent.Tools;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Returns an empty string when there is no metadata or its structure summary is blank, so a
    /// caller can append the result unconditionally; a blank summary suppresses the whole block
    /// even when other fields are filled.
    /// </summary>
    private static string BuildWorkspaceMetadataBlock(WorkspaceMetadata? metadata)
    {
        if (metadata is null || string.IsNullOrWhiteSpace(metadata.RepoStructureSummary))
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        // The leading newline plus AppendLine leaves a blank line between this block and whatever
        // text precedes it.
        builder.AppendLine("\nWorkspace metadata:");
        builder.AppendLine($"Workspace label: {metadata.DisplayName} (display only; do not use it as a path prefix).");
        builder.AppendLine($"File tools are already rooted here. Canonical root tool path: {metadata.ToolPathRoot}.");
        builder.AppendLine(metadata.RepoStructureSummary);

        // The property pattern treats a null list and an empty list alike, so no heading is
        // written for either.
        if (metadata.LanguageFrameworkInfo is { Count: > 0 })
        {
            builder.AppendLine("Languages/frameworks:");
            foreach (var framework in metadata.LanguageFrameworkInfo)
            {
                builder.AppendLine($"  - {framework}");
            }
        }

        if (metadata.ImportantDirectories is { Count: > 0 })
        {
            builder.AppendLine("Key directories:");
            // Only the first ten directories are listed; with 13 the loop prints ten and the
            // overflow line below reads "... (+3 more)".
            foreach (var directory in metadata.ImportantDirectories.Take(10))
            {
                builder.AppendLine($"  - {directory}");
            }

            if (metadata.ImportantDirectories.Count > 10)
            {
                builder.AppendLine($"  ... (+{metadata.ImportantDirectories.Count - 10} more)");
            }
        }

        if (metadata.HasIndexedSymbols)
        {
            builder.AppendLine("Symbol index: available (use get_symbols to search)");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Accepts four shapes: an explicit tool_call with a string "tool", a "final" with a non-blank
    /// "kind", a bare "tool" with no usable "action", and an action that is itself a supported tool
    /// name. Every out value is set to an empty default first, so on a false return the caller sees
    /// empty strings and a default element.
    /// </summary>
    private static bool TryParseDecision(
        JsonElement decision,
        out string action,
        out string toolName,
        out JsonElement arguments,
        out string finalKind,
        out string finalContent,
        out IReadOnlyList<CapturedRequestVerdict> capturedRequestVerdicts)
    {
        action = string.Empty;
        toolName = string.Empty;
        arguments = default;
        finalKind = string.Empty;
        finalContent = string.Empty;
        // Read before the object check, so the verdicts are assigned on every return path,
        // including the ones that report failure.
        capturedRequestVerdicts = ReadCapturedRequestVerdicts(decision);
        if (decision.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // A missing "action", or one that is not a string, falls through to the bare-tool form;
        // anything else returns false.
        if (!decision.TryGetProperty("action", out var actionElement) || actionElement.ValueKind != JsonValueKind.String)
        {
            // A decision may name the tool directly without an action.
            if (decision.TryGetProperty("tool", out var bareTool) && bareTool.ValueKind == JsonValueKind.String)
            {
                // The action is normalised to lowercase "tool_call" here, whereas the explicit
                // path below keeps the model's own spelling, such as "TOOL_CALL".
                action = "tool_call";
                toolName = bareTool.GetString() ?? string.Empty;
                arguments = ArgumentsOf(decision);
                // A blank tool string makes the decision unusable, so false is returned.
                return !string.IsNullOrWhiteSpace(toolName);
            }

            return false;
        }

        action = actionElement.GetString() ?? string.Empty;
        if (string.Equals(action, "tool_call", StringComparison.OrdinalIgnoreCase))
        {
            if (!decision.TryGetProperty("tool", out var toolElement) || toolElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            toolName = toolElement.GetString() ?? string.Empty;
            arguments = ArgumentsOf(decision);
            return true;
        }

        if (string.Equals(action, "final", StringComparison.OrdinalIgnoreCase))
        {
            // A final needs only a non-blank kind to succeed; a missing or non-string "content"
            // leaves finalContent empty but still returns true.
            finalKind = decision.TryGetProperty("kind", out var kindElement) && kindElement.ValueKind == JsonValueKind.String
                ? kindElement.GetString() ?? string.Empty
                : string.Empty;
            finalContent = decision.TryGetProperty("content", out var contentElement) && contentElement.ValueKind == JsonValueKind.String
                ? contentElement.GetString() ?? string.Empty
                : string.Empty;
            return !string.IsNullOrWhiteSpace(finalKind);
        }

        // The tool name itself used as the action.
        if (SupportedTools.Contains(action))
        {
            toolName = action;
            action = "tool_call";
            arguments = ArgumentsOf(decision);
            return true;
        }

        return false;

        // Always hands back an object element. A missing or non-object "arguments" (an array or a
        // string, say) becomes "{}". Clone detaches the result from its JsonDocument, which
        // matters most for the empty case, because that document is disposed as this function
        // returns.
        static JsonElement ArgumentsOf(JsonElement source)
        {
            if (source.TryGetProperty("arguments", out var argumentsElement) && argumentsElement.ValueKind == JsonValueKind.Object)
            {
                return argumentsElement.Clone();
            }

            using var empty = JsonDocument.Parse("{}");
            return empty.RootElement.Clone();
        }
    }

    private static bool DeclaresInsufficientContext(JsonElement decision)
    {
        // Only a string value of "insufficient", in any casing, counts; a missing field, another
        // word or a non-string value all read as sufficient.
        if (decision.ValueKind != JsonValueKind.Object ||
            !decision.TryGetProperty("contextSufficiency", out var sufficiency) ||
            sufficiency.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        return string.Equals(sufficiency.GetString(), "insufficient", StringComparison.OrdinalIgnoreCase);
    }

    private static ReproductionRecipe? TryParseReproduction(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object ||
            !decision.TryGetProperty("reproduction", out var recipe) ||
            recipe.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Steps keep only non-blank strings, so ["open page", 3, " ", "click save"] yields two
        // steps. If no step survives, the method returns null even when the outcome fields are
        // present.
        var steps = recipe.TryGetProperty("steps", out var rawSteps) && rawSteps.ValueKind == JsonValueKind.Array
            ? rawSteps.EnumerateArray()
                .Where(step => step.ValueKind == JsonValueKind.String)
                .Select(step => step.GetString() ?? string.Empty)
                .Where(step => !string.IsNullOrWhiteSpace(step))
                .ToArray()
            : [];

        var fromModel = GetOptionalString(recipe, "source");
        // Only a "source" of "observed", in any casing, marks the recipe Observed; a missing or
        // different value makes it Reported.
        var verified = fromModel is not null &&
            string.Equals(fromModel, "observed", StringComparison.OrdinalIgnoreCase);
        return steps.Length == 0
            ? null
            : new ReproductionRecipe
            {
                Steps = steps,
                ExpectedOutcome = GetOptionalString(recipe, "expectedOutcome") ?? string.Empty,
                ObservedOutcome = GetOptionalString(recipe, "observedOutcome") ?? string.Empty,
                IsAutomatable = GetBoolean(recipe, "isAutomatable", false),
                Source = verified ? ReproductionSource.Observed : ReproductionSource.Reported
            };
    }

    /// <summary>
    /// Anchors an OBSERVED recipe in the ledger: stamps it with the time of the last runtime
    /// observation that actually ran. Any other recipe is returned unchanged.
    /// </summary>
    private static ReproductionRecipe SettleAgainstLedger(
        ReproductionRecipe recipe,
        IReadOnlyList<ExecutionObservation> runtimeObservations)
    {
        // Recipes marked Reported pass through untouched; only Observed ones are stamped.
        if (recipe.Source != ReproductionSource.Observed)
        {
            return recipe;
        }

        // Picks the last entry in list order whose Ran is true; when none ran, LastObservedAt is
        // set to null, replacing any value the recipe already held.
        var lastRun = runtimeObservations.LastOrDefault(observation => observation.Ran);
        return recipe with { LastObservedAt = lastRun?.ObservedAt };
    }

    /// <summary>
    /// Both hooks expose the private parsers unchanged so tests can call them directly.
    /// </summary>
    internal static IReadOnlyList<CauseCandidate> TryParseCandidatesForTest(JsonElement decision) => TryParseCandidates(decision);

    internal static SymptomSource? TryParseSymptomSourceForTest(JsonElement decision) => TryParseSymptomSource(decision);

    private static SymptomSource? TryParseSymptomSource(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object ||
            !decision.TryGetProperty("symptom_source", out var source) ||
            source.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The path is trimmed, and a blank path discards the whole symptom source, including any
        // line or reaches value.
        var path = GetOptionalString(source, "path")?.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // The line is kept only when it is a JSON number that fits an Int32; 12.5 or 3e10 leaves
        // it null without rejecting the source.
        int? line = source.TryGetProperty("line", out var lineElement) &&
                    lineElement.ValueKind == JsonValueKind.Number &&
                    lineElement.TryGetInt32(out var lineValue)
            ? lineValue
            : null;
        // A blank "reaches" is stored as null rather than as an empty string.
        var reaches = GetOptionalString(source, "reaches")?.Trim();
        return new SymptomSource(path, line, string.IsNullOrWhiteSpace(reaches) ? null : reaches);
    }

    /// <summary>
    /// The view every refusal reads: what the ledger already holds, in one answer. Confirmed means
    /// a confirmed candidate with nothing left unexplained, or a supported hypothesis; Unconfirmed
    /// means something is held but nothing is closed; None means the investigation has not begun.
    /// </summary>
    internal static InvestigationCauseStanding CauseStandingOf(
        CandidateLedger ledger,
        IReadOnlyList<InvestigationHypothesis> hypotheses)
    {
        // Rejected hypotheses are dropped up front, so they count toward neither Confirmed nor the
        // None test below.
        var held = hypotheses
            .Where(hypothesis => hypothesis.Status != InvestigationHypothesisStatus.Rejected)
            .ToArray();
        // The pattern "is not { Count: > 0 }" holds for both a null and an empty Unexplained list.
        // A confirmed candidate with one unexplained item falls through and can still be Confirmed
        // by a Supported hypothesis, or ends as Unconfirmed. ConfirmedCauseExplainsTheReport, by
        // contrast, ignores Unexplained.
        if (ledger.Confirmed is { } confirmed && confirmed.Unexplained is not { Count: > 0 })
        {
            return InvestigationCauseStanding.Confirmed;
        }

        if (held.Any(hypothesis => hypothesis.Status == InvestigationHypothesisStatus.Supported))
        {
            return InvestigationCauseStanding.Confirmed;
        }

        // None requires an empty ledger and no held hypotheses; a run whose only hypotheses were
        // all rejected also lands here.
        if (!ledger.HasAny && held.Length == 0)
        {
            return InvestigationCauseStanding.None;
        }

        return InvestigationCauseStanding.Unconfirmed;
    }

    /// <summary>
    /// Builds candidates in the order the model listed them, skipping non-object items and items
    /// without an operation. A missing or non-array "candidates" gives an empty list rather than
    /// null.
    /// </summary>
    private static IReadOnlyList<CauseCandidate> TryParseCandidates(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object ||
            !decision.TryGetProperty("candidates", out var candidates) ||
            candidates.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CauseCandidate>();
        }

        var result = new List<CauseCandidate>();
        foreach (var item in candidates.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var operation = item.TryGetProperty("operation", out var op) && op.ValueKind == JsonValueKind.String
                ? op.GetString()
                : null;
            // Without an operation there is no identity to track a candidate under.
            if (string.IsNullOrWhiteSpace(operation))
            {
                continue;
            }

            var path = item.TryGetProperty("path", out var pathElement) && pathElement.ValueKind == JsonValueKind.String
                ? pathElement.GetString() ?? string.Empty
                : string.Empty;
            // As with the symptom source, a non-integer or out-of-range line becomes null instead
            // of dropping the candidate.
            int? line = item.TryGetProperty("line", out var lineElement) &&
                        lineElement.ValueKind == JsonValueKind.Number &&
                        lineElement.TryGetInt32(out var lineValue)
                ? lineValue
                : null;
            var why = item.TryGetProperty("why", out var whyElement) && whyElement.ValueKind == JsonValueKind.String
                ? whyElement.GetString()
                : null;

            var statusWord = item.TryGetProperty("status", out var statusElement) && statusElement.ValueKind == JsonValueKind.String
                ? statusElement.GetString() ?? string.Empty
                : string.Empty;
            // Status is trimmed and matched case-insensitively: " Confirmed " maps to Confirmed,
            // "eliminated" to Eliminated, and any other word, or none, to Unexamined.
            var status = statusWord.Trim();
            // Values and unexplained keep the first five non-blank strings after filtering, so
            // ["a"," ",7,"b"] becomes ["a","b"]. An absent or non-array property gives null, which
            // is distinct from an empty array when every entry was filtered out.
            var values = item.TryGetProperty("values", out var valuesElement) && valuesElement.ValueKind == JsonValueKind.Array
                ? valuesElement.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Take(5)
                    .ToArray()
                : null;
            var unexplained = item.TryGetProperty("unexplained", out var unexplainedElement) && unexplainedElement.ValueKind == JsonValueKind.Array
                ? unexplainedElement.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Take(5)
                    .ToArray()
                : null;

            result.Add(new CauseCandidate(
                operation!,
                path,
                line,
                status.Equals("eliminated", StringComparison.OrdinalIgnoreCase)
                    ? CandidateStatus.Eliminated
                    : status.Equals("confirmed", StringComparison.OrdinalIgnoreCase)
                        ? CandidateStatus.Confirmed
                        : CandidateStatus.Unexamined,
                why,
                values,
                unexplained));
        }

        return result;
    }

    /// <summary>
    /// Rows need a non-blank file and a non-blank finding; any other shortfall drops just that row.
    /// A missing or non-array "evidence" returns an empty list.
    /// </summary>
    private static IReadOnlyList<InvestigationEvidence> TryParseEvidence(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object ||
            !decision.TryGetProperty("evidence", out var evidence) ||
            evidence.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<InvestigationEvidence>();
        }

        var result = new List<InvestigationEvidence>();
        foreach (var item in evidence.EnumerateArray())
        {
            try
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var file = item.TryGetProperty("file", out var fileElement) && fileElement.ValueKind == JsonValueKind.String
                    ? fileElement.GetString() ?? string.Empty
                    : string.Empty;
                var finding = item.TryGetProperty("finding", out var findingElement) && findingElement.ValueKind == JsonValueKind.String
                    ? findingElement.GetString() ?? string.Empty
                    : string.Empty;
                // A missing or non-numeric confidence becomes 0. The clamp below maps 1.7 to 1 and
                // -0.2 to 0.
                var confidence = item.TryGetProperty("confidence", out var confidenceElement) && confidenceElement.ValueKind == JsonValueKind.Number
                    ? confidenceElement.GetDouble()
                    : 0.0;

                if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(finding))
                {
                    continue;
                }

                var category = item.TryGetProperty("category", out var categoryElement) && categoryElement.ValueKind == JsonValueKind.String
                    ? categoryElement.GetString()
                    : null;
                // GetInt32 throws for a number such as 3.5 or 3e10. The catch below then drops the
                // whole row, not just its line number, unlike the TryGetInt32 handling used for
                // candidates.
                var startLine = item.TryGetProperty("startLine", out var startLineElement) && startLineElement.ValueKind == JsonValueKind.Number
                    ? (int?)startLineElement.GetInt32()
                    : null;
                var endLine = item.TryGetProperty("endLine", out var endLineElement) && endLineElement.ValueKind == JsonValueKind.Number
                    ? (int?)endLineElement.GetInt32()
                    : null;

                result.Add(new InvestigationEvidence
                {
                    File = file,
                    Finding = finding,
                    Confidence = Math.Clamp(confidence, 0, 1),
                    Category = category,
                    StartLine = startLine,
                    EndLine = endLine
                });
            }
            catch
            {
                // Internal models occasionally emit a half-formed evidence row. Dropping it is
                // preferable to aborting synthesis entirely.
            }
        }

        return result;
    }

    /// <summary>
    /// Upserts by file (case-insensitive, with slashes and spaces as written) and by trimmed
    /// finding (case-insensitive). A match is replaced in place, so list order is kept; anything
    /// new is appended. Two parsed rows with the same key collapse into the later one.
    /// </summary>
    private static void MergeEvidence(List<InvestigationEvidence> target, IReadOnlyList<InvestigationEvidence> parsed)
    {
        foreach (var item in parsed)
        {
            if (string.IsNullOrWhiteSpace(item.Finding))
            {
                continue;
            }

            var index = target.FindIndex(candidate =>
                string.Equals(candidate.File, item.File, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Finding.Trim(), item.Finding.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                target[index] = item;
                continue;
            }

            target.Add(item);
        }
    }

    /// <summary>
    /// Applies settled hypotheses, meaning every status except Proposed, in a first pass, then the
    /// Proposed ones in a second. A match by FindHypothesis is replaced in place whatever its
    /// current status.
    /// </summary>
    internal static void MergeHypotheses(List<InvestigationHypothesis> target, IReadOnlyList<InvestigationHypothesis> parsed)
    {
        foreach (var incoming in parsed.Where(item => item.Status != InvestigationHypothesisStatus.Proposed))
        {
            var settledIndex = FindHypothesis(target, incoming);
            if (settledIndex >= 0)
            {
                target[settledIndex] = incoming;
                continue;
            }

            target.Add(incoming);
        }

        // An unmatched proposal marks the first Proposed entry in the target as Rejected and is
        // appended after it. For example, target [A Proposed] with parsed [B Proposed] becomes [A
        // Rejected, B Proposed]. When the target holds no Proposed entry, the proposal is simply
        // appended.
        foreach (var incoming in parsed.Where(item => item.Status == InvestigationHypothesisStatus.Proposed))
        {
            var existingIndex = FindHypothesis(target, incoming);
            if (existingIndex >= 0)
            {
                target[existingIndex] = incoming;
                continue;
            }

            var activeIndex = target.FindIndex(candidate => candidate.Status == InvestigationHypothesisStatus.Proposed);
            if (activeIndex < 0)
            {
                target.Add(incoming);
                continue;
            }

            var deprecated = target[activeIndex] with { Status = InvestigationHypothesisStatus.Rejected };
            target[activeIndex] = deprecated;
            target.Add(incoming);
        }
    }

    /// <summary>
    /// Tries an id match first, with both ids non-blank and compared case-insensitively. Otherwise
    /// it falls back to the first entry whose trimmed statement matches case-insensitively, and
    /// returns -1 when neither matches. An incoming hypothesis with an unmatched id can still match
    /// another entry by statement.
    /// </summary>
    private static int FindHypothesis(IReadOnlyList<InvestigationHypothesis> target, InvestigationHypothesis incoming)
    {
        if (!string.IsNullOrWhiteSpace(incoming.Id))
        {
            var byIdMatch = target
                .Select((candidate, index) => new { Candidate = candidate, Index = index })
                .FirstOrDefault(pair => !string.IsNullOrWhiteSpace(pair.Candidate.Id) &&
                                         string.Equals(pair.Candidate.Id, incoming.Id, StringComparison.OrdinalIgnoreCase));
            if (byIdMatch is not null)
            {
                return byIdMatch.Index;
            }
        }

        return target
            .Select((candidate, index) => new { Candidate = candidate, Index = index })
            .Where(pair => string.Equals(pair.Candidate.Statement.Trim(), incoming.Statement.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Index)
            .DefaultIfEmpty(-1)
            .First();
    }

    /// <summary>
    /// Reads "candidateSites" only; nothing else in the decision feeds the list. An absent or
    /// non-array property yields an empty array.
    /// </summary>
    private static IReadOnlyList<string> TryParseCandidateAreas(JsonElement decision)
    {
        var areas = new List<string>();

        if (decision.TryGetProperty("candidateSites", out var sites) && sites.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in sites.EnumerateArray())
            {
                // For an object item, the ?? chain takes the first of area, layer and site for
                // which GetOptionalString returns non-null; a plain string item is used as it
                // stands, and any other kind is skipped.
                var value = item.ValueKind == JsonValueKind.Object
                    ? GetOptionalString(item, "area") ?? GetOptionalString(item, "layer") ?? GetOptionalString(item, "site")
                    : item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    areas.Add(value.Trim());
                }
            }
        }

        // Distinct keeps the first spelling seen and its position: ["Engine", {"area":"engine "},
        // {"layer":"UI"}] becomes ["Engine","UI"].
        return areas
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A finalize whose evidence was gathered against one file while its conclusion is framed
    /// against another. The patch is aimed by the evidence, and written from the conclusion, so
    /// the two coming apart does not produce a suspicious change — it produces a plausible one,
    /// for somebody else's theory.
    /// </summary>
    internal static bool EvidenceContradictsConclusion(
        IReadOnlyList<InvestigationEvidence> evidence,
        string conclusion)
    {
        // A blank conclusion is never reported as a contradiction.
        if (string.IsNullOrWhiteSpace(conclusion))
        {
            return false;
        }

        var evidenceFiles = EvidenceFiles(evidence);
        // Evidence with no usable file name also returns false. The check fires only when none of
        // the distinct evidence files is named in the conclusion, by full path or by basename.
        return evidenceFiles.Count > 0 && !evidenceFiles.Any(file => ConclusionNamesFile(conclusion, file));
    }

    internal static string DescribeEvidenceConclusionSplit(IReadOnlyList<InvestigationEvidence> evidence, string conclusion)
    {
        // Lists the same normalised, de-duplicated files the check used; this method builds the
        // message and does not check anything itself.
        var evidenceFiles = string.Join(", ", EvidenceFiles(evidence));
        return $"Your evidence is recorded against {evidenceFiles}, and your conclusion does not mention it — it describes a different file. " +
               "The patch is AIMED by your evidence and WRITTEN from your conclusion, so leaving these apart produces a change to one file built from a theory about another. " +
               "Close it either way: state the mechanism in the file your evidence points at, quoting the line that is wrong — or, if you now believe the cause is elsewhere, say so explicitly and record evidence there.";
    }

    private static IReadOnlyList<string> EvidenceFiles(IReadOnlyList<InvestigationEvidence> evidence)
    {
        // Backslashes become forward slashes before de-duplication, so "src\a.cs" and "SRC/a.cs"
        // count as one file, kept in its first spelling.
        return evidence
            .Select(item => item.File)
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Select(file => file.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool ConclusionNamesFile(string conclusion, string file)
    {
        // The conclusion's own separators are not normalised, so one that writes "src\a.cs" misses
        // the full path "src/a.cs" here but still matches through the basename below.
        if (conclusion.Contains(file, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A conclusion names a file as often by basename as by path.
        var name = Path.GetFileName(file);
        // The basename fallback applies only to names with an extension; "Makefile" must appear as
        // its full evidence path to count.
        return !string.IsNullOrWhiteSpace(name) && Path.HasExtension(name) && conclusion.Contains(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Nothing is ASKED of the model when this is true: a confirmed candidate in the ledger
    /// silences both the unexamined-area and the evidence/conclusion safeguards below.
    /// </summary>
    internal static bool ConfirmedCauseExplainsTheReport(CandidateLedger ledger)
        => ledger.Confirmed is not null;

    /// <summary>
    /// A fix whose reads all stayed in one area of a workspace that has several is asked to rule
    /// the other areas in or out first, unless a confirmed cause is already held.
    /// </summary>
    internal static bool AsksForAnUnexaminedArea(
        GarneTo.Api.Core.Agent.Models.TaskType taskType,
        IReadOnlyCollection<string> readFilePaths,
        string workspaceRoot,
        CandidateLedger ledger)
    {
        // Only Fix tasks are asked; the ledger check comes before the workspace is consulted, so a
        // confirmed cause never reaches the area lookup.
        return taskType == GarneTo.Api.Core.Agent.Models.TaskType.Fix
            && !ConfirmedCauseExplainsTheReport(ledger)
            && ReadsAreConfinedToOneAreaOfSeveral(readFilePaths, workspaceRoot);
    }

    /// <summary>
    /// A fix whose evidence and conclusion name different files is asked to reconcile them,
    /// unless a confirmed cause is already held.
    /// </summary>
    internal static bool AsksForEvidenceConclusionAgreement(
        GarneTo.Api.Core.Agent.Models.TaskType taskType,
        IReadOnlyList<InvestigationEvidence> evidence,
        string conclusion,
        CandidateLedger ledger)
    {
        // Same gate as the area check: Fix only, waived by any confirmed candidate, and only then
        // compares evidence files with the conclusion.
        return taskType == GarneTo.Api.Core.Agent.Models.TaskType.Fix
            && !ConfirmedCauseExplainsTheReport(ledger)
            && EvidenceContradictsConclusion(evidence, conclusion);
    }

    internal static bool ReadsAreConfinedToOneAreaOfSeveral(
        IReadOnlyCollection<string> readFilePaths,
        string workspaceRoot)
    {
        // No reads, or reads spread over zero or two or more top-level areas, return false.
        // WorkspaceHasSeveralAreas is called only when exactly one area was read.
        if (readFilePaths.Count == 0 || TopLevelAreasOf(readFilePaths).Count != 1)
        {
            return false;
        }

        return WorkspaceHasSeveralAreas(workspaceRoot);
    }

    /// <summary>
    /// A conclusion about a single file does not get the benefit of the doubt when every file opened was in
    /// one place: a finding reported in the APP has a CAUSE there, and if what is reproducing is produced or
    /// stored in an engine or library the app drives, that cause lives there — not in the place that made
    /// the request. The loop does not aim the question. It only makes a single-area conclusion wait until the
    /// rest of the workspace has been ruled in or out, which is the one thing it had no way to say.
    /// </summary>
    internal static string DescribeUnexaminedArea(
        IReadOnlyCollection<string> readFilePaths,
        string workspaceRoot)
    {
        // "one place" stands in when the reads yield no area, so the sentence still reads whole;
        // the unopened-area suffix appended below may be empty.
        var opened = TopLevelAreasOf(readFilePaths).FirstOrDefault() ?? "one place";

        // Name the areas NOT opened so the model can open one — without fabricating a path or an owner.
        return "Everything you have opened so far is under '" + opened + "', and this workspace has other " +
               "parts. A place you have not looked at has not been ruled out — those are not the same thing. Before " +
               "proposing a fix, take the single read that would settle it: if the value you are tracing is produced, " +
               "computed or stored somewhere else, open the code that does that and check there. If that read confirms " +
               "the cause is where you already are, say so and finalise." + DescribeUnopenedAreas(readFilePaths, workspaceRoot);
    }

    /// <summary>
    /// Naming the areas the workspace HAS and the ones never opened is what turns this from a refusal into
    /// something the model can act on. It is framed as a question of scope, not as a claim about where the
    /// cause is.
    /// </summary>
    internal static string DescribeUnopenedAreas(
        IReadOnlyCollection<string> readFilePaths,
        string workspaceRoot)
    {
        var opened = TopLevelAreasOf(readFilePaths);
        // Unopened areas are the workspace's areas minus those read, sorted case-insensitively. If
        // WorkspaceAreas yields {app, engine, docs} and only app was read, the text names docs and
        // engine, in that order.
        var unopened = WorkspaceAreas(workspaceRoot).Where(area => !opened.Contains(area)).OrderBy(area => area, StringComparer.OrdinalIgnoreCase).ToArray();
        // With nothing unopened, or nothing opened to compare against, the suffix is dropped
        // entirely rather than naming an empty set.
        if (unopened.Length == 0 || opened.Count == 0)
        {
            return string.Empty;
        }

        var seenAreas = string.Join(", ", opened.OrderBy(area => area, StringComparer.OrdinalIgnoreCase));
        // The leading space lets this sentence sit directly after the closing sentence of
        // DescribeUnexaminedArea.
        return $" For scope, not as a verdict: every file you have opened is under {seenAreas}, and this workspace also contains {string.Join(", ", unopened)}, which you have not opened. If what you are tracing is " +
               "produced, computed or stored in one of those, open it before you finalise. If they are unrelated to this request, ignore this line — you are the one who can tell.";
    }
}
