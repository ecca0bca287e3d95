/*
 * Builds what the investigation loop sends back to the model while it reads code: a facts payload
 * attached to a symbol search, and the steer messages and yes/no checks that decide when the model
 * is warned, asked for a candidates list, shown its plan or pushed to conclude. The checks only
 * take counters and flags (already warned, already asked, last settled count shown, calls since
 * shown), so the caller keeps that state and must update it after a steer is shown. Most steers
 * read a CandidateLedger, and PlanSteer chooses one message from the ledger's state.
 * SearchFoundUnreadLines and RecordReadWindow record what was seen in a ReadCoverage, which is how
 * later calls can be judged unproductive.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent;

// Read-side helpers of the loop: a symbol's facts attached to a search, read-coverage checks, and the
// steers that move the model from reading towards settling its candidates.
public sealed partial class LlmInvestigationLoop
{
    // What a symbol means, gathered once: its declaration, every place in application code it is
    // referenced, and - for data declarations - the assignments to it with their enclosing member.
    private object? BuildSymbolFactsEnrichment(
        string workspaceRoot,
        string pattern,
        IReadOnlyList<string> matchedFiles,
        SourceFileRoles roles,
        IReadOnlySet<SourceFileRole> included)
    {
        // Only a pattern that IsBareSymbolPattern accepts gets facts. Any other search returns
        // null, so its result carries no enrichment at all.
        if (!IsBareSymbolPattern(pattern))
        {
            return null;
        }

        // The trimmed name is used both for resolving and for matching assignments below. No path
        // hint is given, so resolution is not narrowed to one file.
        var symbol = pattern.Trim();
        var facts = ResolveSymbolFacts(workspaceRoot, symbol, pathHint: null);
        // Resolving nothing gives the same null as a non-symbol pattern, so the caller cannot tell
        // the two cases apart.
        if (!facts.HasAnything)
        {
            return null;
        }

        // This needs both a resolved declaration and a first line that DeclarationResolver classes
        // as data. When it is false, the assignments list is empty however many references exist.
        var referenceIsData = facts.Declaration is not null
            && DeclarationResolver.IsDataDeclaration(facts.DeclarationFirstLine);
        // The workspace's vocabulary is only described when the declaration was not among the matches
        // and the name is declared in at most one place.
        var corroborated = IsCorroboratedByMatches(facts.Declaration?.RelativePath, matchedFiles);
        // Example: if the declaration sits in a matched file, corroborated is true and vocabulary
        // is null. If it sits outside the matches and the name is declared once,
        // DescribeVocabulary runs over the matched files.
        var vocabulary = corroborated || facts.DeclaredAt.Count > 1
            ? null
            : DescribeVocabulary(workspaceRoot, matchedFiles);

        // Only references in files that IsApplicationCode accepts for the given roles and included
        // set reach the "references" field. The assignments below are taken separately from
        // facts.References.
        var allReferences = facts.References
            .Where(reference => IsApplicationCode(workspaceRoot, reference.RelativePath, roles, included))
            .ToArray();
        // Assignments to a data declaration, each with the member it sits in.
        var references = referenceIsData
            ? facts.References
                .Where(reference =>
                    SymbolReferenceFinder.IsAssignmentTo(reference.Text, symbol))
                .Take(MaxSymbolFactReferences)
                .Select(reference =>
                {
                    // The lookup's result is discarded on purpose: a missing key leaves member
                    // null, and enclosed_by then comes out null instead of failing. The key is
                    // built from path and line, so it has to match how ResolveSymbolFacts filled
                    // EnclosingByReference.
                    _ = facts.EnclosingByReference.TryGetValue(
                        EnclosingKey(reference.RelativePath, reference.Line),
                        out var member);
                    // The cast to object gives this branch an object[], the same type as
                    // Array.Empty<object>() in the other branch of the conditional. Without it,
                    // the anonymous element type would not match.
                    return (object)new
                    {
                        // Each reference's text is cut to its first SummarizedLineChars characters
                        // with a range. Shorter lines pass through whole.
                        path = reference.RelativePath,
                        line = reference.Line,
                        text = reference.Text.Length > SummarizedLineChars
                            ? reference.Text[..SummarizedLineChars]
                            : reference.Text,
                        enclosed_by = member is null ? null : (object)new
                        {
                            // The enclosing member is given by its symbol and its start and end
                            // lines, so the model can read the whole member in one range.
                            symbol = member.Symbol,
                            line = member.Range.StartLine,
                            end_line = member.Range.EndLine,
                        },
                    };
                })
                .ToArray()
            : Array.Empty<object>();

        // target is null when facts were found but no declaration was resolved. In that case
        // is_data is false and the assignments list is empty, while references and declared_at are
        // still filled.
        return new
        {
            target = facts.Declaration is null ? null : (object)new
            {
                path = facts.Declaration.RelativePath,
                line = facts.Declaration.StartLine,
                end_line = facts.Declaration.EndLine,
                declared_as = facts.DeclarationFirstLine,
                corroborated = IsCorroboratedByMatches(facts.Declaration.RelativePath, matchedFiles),
                is_data = referenceIsData,
            },
            references = ProjectReferences(allReferences, facts.EnclosingByReference),
            assignments = references,
            vocabulary,
            declared_at = facts.DeclaredAt.ToArray(),
        };
    }

    /// <summary>
    /// Whether the declaration's file is one of the files the search matched.
    /// </summary>
    internal static bool IsCorroboratedByMatches(
        string? declarationPath,
        IReadOnlyList<string>? matchedFiles)
    {
        // A missing path or an empty or null match list is never corroborated, so a search with no
        // matches always gets a vocabulary description when the name is declared at most once.
        if (string.IsNullOrWhiteSpace(declarationPath) || matchedFiles is null || matchedFiles.Count == 0)
        {
            return false;
        }

        // Both sides are normalised the same way: backslashes become slashes, the text is trimmed
        // and the comparison ignores case. So "src\A.cs" matches "SRC/a.cs". A null entry in the
        // list turns into null and never equals the path.
        var normalized = declarationPath.Replace('\\', '/').Trim();
        return matchedFiles.Any(file =>
            string.Equals(file?.Replace('\\', '/').Trim(), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Should a read that just came back be answered with "you have read most of this file"?
    /// The warning is given once per file, after most of it has been covered.
    /// </summary>
    internal static bool ReadingExhaustively(double fractionCovered, bool alreadyWarned)
        => !alreadyWarned && fractionCovered >= ExhaustiveReadFraction;

    /// <summary>
    /// The warning for a file read nearly whole: points at the next unexamined candidate when there is
    /// one, and otherwise asks for candidates.
    /// </summary>
    internal static string ExhaustiveReadSteer(string path, double fractionCovered, CandidateLedger ledger)
    {
        // P0 rounds to a whole percentage in the current culture, so 0.874 prints as about 87 %.
        var note = $"You have now read {fractionCovered:P0} of {path}.";
        // The ledger's next unexamined candidate, if there is one, turns the warning into a
        // pointer to that candidate instead of a request for new candidates.
        var locatedLead = ledger.NextUnexamined;
        if (locatedLead is not null)
        {
            // A candidate without a line is named by its path alone, otherwise as path:line. The
            // same format is built in several methods below.
            var location = locatedLead.Line is null ? locatedLead.Path : $"{locatedLead.Path}:{locatedLead.Line}";
            return note +
                   $" Reading the rest will not produce the answer. You already have an unexamined candidate: " +
                   $"{locatedLead.Operation} at {location}. Go and " +
                   $"settle that instead — trace the values it tests to where they are computed. Paging " +
                   $"through a file is what an investigation does when it has stopped using its plan.";
        }

        // This branch is reached when the ledger has no unexamined candidate, including when it
        // holds nothing at all.
        return note + " Reading the rest will not produce the answer — if most of a file has not shown you the " +
               "defect, the problem is that you are looking rather than testing something. Name what you think " +
               "could cause the reported symptom, as candidates, and settle those.";
    }

    /// <summary>
    /// Puts the candidate list on a final answer that confirmed nothing, for defect investigations.
    /// The model's wording is left as it was.
    /// </summary>
    internal static string AppendPlanToInconclusiveAnswer(
        string? answer, CandidateLedger ledger, InvestigationIntent intent, bool anythingConfirmed)
    {
        // A null answer is treated as empty text, so the result can still be the candidate block
        // on its own.
        var body = answer ?? string.Empty;

        // The pattern binds tighter than &&, so this reads as nothing confirmed AND a defect
        // intent (LocalizedFix or BugInvestigation). Any other intent returns the answer
        // unchanged.
        var settlesAReport = !anythingConfirmed &&
                             intent is InvestigationIntent.LocalizedFix
                                 or InvestigationIntent.BugInvestigation;
        if (!settlesAReport)
        {
            return body;
        }

        // If the ledger renders no markdown, the answer is returned without a heading that would
        // have nothing under it.
        var list = ledger.DescribeAsMarkdown();
        if (string.IsNullOrWhiteSpace(list))
        {
            return body;
        }

        // The block is the heading, a blank line and then the list. It follows the answer after
        // its trailing whitespace is trimmed and one blank line is added, or it stands alone when
        // the answer is blank.
        var heading = "**What this investigation established**";
        var block = heading + Environment.NewLine + Environment.NewLine + list;
        return string.IsNullOrWhiteSpace(body)
            ? block
            : body.TrimEnd() + Environment.NewLine + Environment.NewLine + block;
    }

    /// <summary>
    /// Should a new elimination that rests on computed values be challenged? At most twice.
    /// </summary>
    internal static bool ShouldChallengeAComputedElimination(int eliminatedOnComputedValues, int alreadySeen, int challengesSpent)
        => eliminatedOnComputedValues > alreadySeen && challengesSpent < MaxComputedEliminationChallenges;

    /// <summary>
    /// Asks which instance the latest elimination on computed values was checked against.
    /// </summary>
    internal static string ComputedEliminationChallenge(CandidateLedger ledger)
    {
        // An empty string means there is nothing to challenge, so a caller has to check for it
        // before sending the text. The challenge is always about the most recent entry, the last
        // one in the list.
        var eliminated = ledger.EliminatedOnComputedValues;
        if (eliminated.Count == 0)
        {
            return string.Empty;
        }

        var latest = eliminated[eliminated.Count - 1];
        var location = latest.Line is null ? latest.Path : $"{latest.Path}:{latest.Line}";
        // Values are joined with " and ", so ["qty", "total"] reads as "qty and total".
        var values = string.Join(" and ", latest.Values ?? Array.Empty<string>());
        return $"You ruled out {latest.Operation} at {location}, which turns on {values} - values the code " +
               "COMPUTES. Before that stands: WHICH INSTANCE did you check it against? Name the input that would " +
               "make it drop the user's rows - the awkward one, not the simple one: the record with several " +
               "children, the one already partly processed, the one at a boundary. A predicate that is harmless " +
               "for the easy instance can still be the defect for the awkward one, and an elimination checked " +
               "against the easy instance has not been checked. Two answers settle this and both are fine: say " +
               "which awkward input you ruled out and the line that rules it out, or build that input in this " +
               "project's own harness, RUN it, and say what you saw. Do not trace the values again - you have " +
               "already done that. Your elimination stands unless you find otherwise; this is one question, not " +
               "a reversal.";
    }

    /// <summary>
    /// True when a defect investigation has read files for three calls or more without ever carrying
    /// a candidates list, and has not been asked for one yet.
    /// </summary>
    internal static bool ModelIsIgnoringThePlanContract(
        int callIndex, int filesRead, int totalCandidates, InvestigationIntent intent, bool alreadyAsked)
    {
        // The cheap exits come first: the model was asked already, it has a candidate, or it has
        // read no file. Any one of them means it is not ignoring the contract.
        if (alreadyAsked || totalCandidates > 0 || filesRead <= 0)
        {
            return false;
        }

        // Only the two defect intents owe a candidates list. Discovery, planning and edit runs are
        // never asked for one.
        if (intent is not (InvestigationIntent.LocalizedFix or InvestigationIntent.BugInvestigation))
        {
            return false;
        }

        // Example: with files read and no candidates, the steer fires once callIndex reaches
        // DecisionsBeforeCallingOutTheContract. After that, alreadyAsked is expected to stop it
        // firing again.
        return callIndex >= DecisionsBeforeCallingOutTheContract;
    }

    /// <summary>
    /// The literal JSON shows the entry shape the model must send back: operation, path, line,
    /// status and values, with status "unexamined". Changing these keys here changes what the model
    /// is told to send.
    /// </summary>
    internal static string PlanContractSteer()
        => "You have read code and made several decisions without ever carrying a \"candidates\" list, so " +
           "nothing here knows what you are investigating and none of the help that depends on it can reach " +
           "you. On your NEXT decision include it, as \"candidates\":[{\"operation\":\"...\",\"path\":\"...\"," +
           "\"line\":N,\"status\":\"unexamined\",\"values\":[\"...\"]}] - one entry per operation on the path you " +
           "are looking at that could produce the reported symptom, each with the line it is on. Restate the " +
           "whole list every turn with the statuses you have established. If you genuinely cannot name any, " +
           "say so and say what you would need in order to.";

    /// <summary>
    /// Should the plan be shown again: when something new was settled, a confirmation changed, or three
    /// calls have passed since it was last shown.
    /// </summary>
    internal static bool ShouldShowPlan(
        int totalCandidates,
        int unexaminedCandidates,
        bool anythingConfirmed,
        int lastSettledCountShown,
        int callsSinceShown = 0,
        int unlocatedLeads = 0,
        bool confirmationChanged = false)
    {
        // With no candidates there is no plan to show, whatever the other arguments say.
        if (totalCandidates == 0)
        {
            return false;
        }

        // Once a cause is confirmed, the settled count is no longer compared. Only a change in the
        // confirmation or enough calls since the last showing brings the plan back.
        if (anythingConfirmed)
        {
            return confirmationChanged || callsSinceShown >= CallsWithoutSettlingBeforeRepeatingPlan;
        }

        // Unlocated leads are neither unexamined nor settled. Example: 5 total, 2 unexamined and 1
        // unlocated give settled 2. If 1 was the count last shown, the plan is shown again.
        var settled = totalCandidates - unexaminedCandidates - unlocatedLeads;
        if (settled > lastSettledCountShown)
        {
            return true;
        }

        return callsSinceShown >= CallsWithoutSettlingBeforeRepeatingPlan;
    }

    /// <summary>
    /// True when candidates are still open and nothing has been settled for three calls since the plan
    /// was last shown.
    /// </summary>
    internal static bool PlanIsStalled(
        int totalCandidates, int unexaminedCandidates, int lastSettledCountShown, int callsSinceShown, int unlocatedLeads = 0)
    {
        // A negative last shown count turns the check off, and so does an empty ledger.
        if (lastSettledCountShown < 0 || totalCandidates == 0)
        {
            return false;
        }

        // With nothing unexamined left, the plan is not stalled, even if unlocated leads remain.
        // Those are handled by PlanSteer's locate-or-eliminate message instead.
        if (unexaminedCandidates == 0)
        {
            return false;
        }

        // This is the same settled sum as in ShouldShowPlan. Any progress since the last showing
        // means the plan is moving.
        if (totalCandidates - unexaminedCandidates - unlocatedLeads > lastSettledCountShown)
        {
            return false;
        }

        // Open candidates plus no progress count as stalled only once
        // CallsWithoutSettlingBeforeRepeatingPlan calls have passed since the plan was shown.
        return callsSinceShown >= CallsWithoutSettlingBeforeRepeatingPlan;
    }

    /// <summary>
    /// Answer to a tool call made after a cause was confirmed: the tool was not run, conclude now.
    /// </summary>
    internal static string ConfirmedCauseConcludes(CauseCandidate confirmed)
    {
        // This builds the same path or path:line location as the plan steers, so the text names
        // the candidate the same way.
        var location = confirmed.Line is null ? confirmed.Path : $"{confirmed.Path}:{confirmed.Line}";
        // A missing Why leaves just ". " after the location; otherwise the reason follows a dash.
        // The fixed ConfirmedCauseConcludesLead starts the text that answers a tool call which was
        // not run.
        return $"{ConfirmedCauseConcludesLead}: {confirmed.Operation} at {location}" +
               (string.IsNullOrWhiteSpace(confirmed.Why) ? ". " : " - " + confirmed.Why + ". ") +
               "The tool you asked for was not run: a confirmed cause ends the investigation, and what else the " +
               "fix affects or which of the user's records are in which state is not settled by reading more. " +
               "Do not call another tool. Return action=final now, kind=root_cause, with \"divergence\":" +
               "{\"expected\":\"what the user expected\",\"actual\":\"what this code produces for their input\"," +
               "\"path\":\"file:line where the two part\"}, \"symptom_source\":{\"path\":\"...\",\"line\":N," +
               "\"reaches\":\"how this cause reaches the value the user sees\"}, the confirmed candidate restated " +
               "with \"unexplained\":[] (or each reported part it does not account for), \"fix_shape\" and, for " +
               "anything else you saw that is wrong, \"noticed\". Before any fix, a failing test is written for " +
               "the user's scenario; if it does not fail for the reported reason, that test is what shows the " +
               "cause is elsewhere.";
    }

    /// <summary>
    /// This exposes the private contract-block builder to tests without widening its access.
    /// </summary>
    internal static string BuildInvestigationContractBlockForTest(InvestigationContract contract)
        => BuildInvestigationContractBlock(contract);

    /// <summary>
    /// Area-planning intents and repository overviews start from an outline. Defect intents and
    /// deterministic edits do not.
    /// </summary>
    internal static bool StartsWithWorkspaceOutline(InvestigationIntent intent)
        => PlansAreasFor(intent)
           || intent is InvestigationIntent.RepositoryDiscovery;

    /// <summary>
    /// Every intent is area-planned except these four, so any intent added later is area-planned
    /// unless it is listed here.
    /// </summary>
    internal static bool PlansAreasFor(InvestigationIntent intent)
        => intent is not (InvestigationIntent.DeterministicEdit
            or InvestigationIntent.LocalizedFix
            or InvestigationIntent.BugInvestigation
            or InvestigationIntent.RepositoryDiscovery);

    /// <summary>
    /// The steer for the current state of the plan; once a cause is confirmed it also says what is not
    /// the model's to settle.
    /// </summary>
    internal static string PlanSteer(
        CandidateLedger ledger,
        IReadOnlyCollection<string> readFiles,
        string? firstHop = null,
        string? dataTables = null,
        string? branchValues = null,
        string? workingFile = null,
        int callsWithoutSettling = 0,
        int confirmationChecksShown = 0)
    {
        // PlanSteerFor chooses the message. Then, whenever the ledger holds a confirmed cause,
        // AfterConfirmationNotYoursToSettle is appended to it, whichever confirmed branch produced
        // it.
        var steer = PlanSteerFor(
            ledger, readFiles, firstHop, dataTables, branchValues, workingFile, callsWithoutSettling, confirmationChecksShown);
        return ledger.Confirmed is not null
            ? steer + AfterConfirmationNotYoursToSettle
            : steer;
    }

    private static string PlanSteerFor(
        CandidateLedger ledger,
        IReadOnlyCollection<string> readFiles,
        string? firstHop,
        string? dataTables,
        string? branchValues,
        string? workingFile,
        int callsWithoutSettling,
        int confirmationChecksShown)
    {
        // An empty ledger asks for candidates before anything else; the confirmed and
        // next-candidate branches below assume the ledger has entries.
        if (!ledger.HasAny)
        {
            // At most three read files are named, in the collection's order, so with five files
            // read only the first three appear.
            var files = readFiles.Count == 0 ? "the code you have read" : string.Join(", ", readFiles.Take(3));
            // The branch text is only put in front when the caller supplies branch values. It asks
            // the model to settle which path serves the report before it lists anything.
            var branchFirst = string.IsNullOrWhiteSpace(branchValues)
                ? string.Empty
                : " First settle WHICH path serves the report the user named. " + branchValues +
                  " Enumerate on that branch only — a method that merely resembles the symptom is not the one " +
                  "that produced it, and candidates listed on the wrong path cannot be eliminated into the right answer.";
            return $"You have read the relevant code ({files}) and have no plan yet.{branchFirst} Before reading " +
                   "anything else, list the CANDIDATES: every operation on that path that could produce the symptom " +
                   "the user reported — each grouping, each filter condition, each place rows or values are dropped " +
                   "or merged. Return them on your next decision as \"candidates\":[{\"operation\":\"...\",\"path\":" +
                   "\"...\",\"line\":N,\"status\":\"unexamined\"}]. A symptom of the form 'N became 1' has exactly two " +
                   "mechanisms — something merged rows, or something filtered them — so the list is short and " +
                   "finite. Searching for more code cannot shorten it.";
        }

        // Once a cause is confirmed, the checks run in a fixed order: the check limit, a
        // symptom_source still missing after being asked, the first request for it, a cross-file
        // link, the unexplained list, and then the plain instruction to conclude.
        var confirmed = ledger.Confirmed;
        if (confirmed is not null)
        {
            var location = confirmed.Line is null ? confirmed.Path : $"{confirmed.Path}:{confirmed.Line}";
            var why = string.IsNullOrWhiteSpace(confirmed.Why) ? ". " : " - " + confirmed.Why + ". ";
            // When confirmationChecksShown reaches MaxConfirmationChecks, this wins over every
            // later check, so the model is told to conclude even with symptom_source or
            // unexplained still unset.
            if (confirmationChecksShown >= MaxConfirmationChecks)
            {
                return "You have CONFIRMED a cause: " + confirmed.Operation + " at " + location + why +
                       "It has been checked against the symptom. Conclude now, and give the divergence: what the " +
                       "user expected, what this code produces for their input, and the file and line where the two " +
                       "part company. Before any fix, a failing test is written for the user's scenario through this " +
                       "code; if it does not fail for the reported reason, that test is what shows the cause is " +
                       "elsewhere. Reading more cannot settle it better than that test will. Add \"fix_shape\":" +
                       "{\"matches\":\"code in this project that already does the same job correctly, if any\"," +
                       "\"keep_including\":[cases the fix must still include],\"keep_excluding\":[cases it must still " +
                       "leave out]} - what the fix has to match and keep, taken from the code and the report, so the " +
                       "change is planned against it.";
            }

            // A count above zero means a check was shown already and symptom_source is still
            // absent, so the stricter follow-up is sent instead of the first request.
            if (ledger.SymptomSource is null && confirmationChecksShown > 0)
            {
                return $"Your last answer did not include \"symptom_source\" for the cause you confirmed " +
                       $"({confirmed.Operation} at {location}) - prose is not read. Put what you found on your next " +
                       "decision as \"symptom_source\":{\"path\":\"...\",\"line\":N,\"reaches\":\"how the confirmed " +
                       "operation's effect reaches that value\"} - the screen or endpoint the user is looking at and " +
                       "the code that computes what it shows.";
            }

            var source = ledger.SymptomSource;
            // This is the first request: nothing has been checked yet and no symptom source is
            // known.
            if (source is null)
            {
                return $"You marked a cause confirmed: {confirmed.Operation} at {location}. Before you conclude, " +
                       "start from the symptom: name where the value or behaviour the user reported is PRODUCED - the " +
                       "screen or endpoint they are looking at, and the code that computes what it shows - and " +
                       "whether " + location + " lies on that path. Declare it as \"symptom_source\":{\"path\":" +
                       "\"...\",\"line\":N,\"reaches\":\"how the confirmed operation's effect reaches that value\"}. A " +
                       "cause that is not on the path that produces the reported value is not its cause, however " +
                       "wrong it looks.";
            }

            // Only a source in a different file with an empty reaches field is questioned. A
            // source in the same file as the cause is accepted without an explanation of how one
            // reaches the other.
            if (!RootCauseSiteResolver.RefersToSameFile(source.Path, confirmed.Path)
                && string.IsNullOrWhiteSpace(source.Reaches))
            {
                var sourceLocation = source.Line is null ? source.Path : $"{source.Path}:{source.Line}";
                return $"The reported value is produced at {sourceLocation}, and your confirmed cause is at {location}. " +
                       "Say how one reaches the other in \"symptom_source\".\"reaches\" - which call or data carries " +
                       "the cause's effect into that value. If nothing does, the confirmed operation is not the cause: " +
                       "mark it eliminated with that reason and trace from " + sourceLocation + ".";
            }

            // The later-writes note needs both a first hop and a confirmed line, since it names
            // that line. It is appended only to the unexplained-null message and to the final
            // conclude message.
            var laterWrites = !string.IsNullOrWhiteSpace(firstHop) && confirmed.Line.HasValue
                ? $" Before you write it: {firstHop} If any of those is written LATER than line {confirmed.Line} " +
                  "on the way to the symptom, the value you indicted is overwritten before anything reads it, and " +
                  "your cause is the write that wins instead. Say which one reaches the user's rows. If line " +
                  confirmed.Line + " is the write that survives, say that too and conclude."
                : string.Empty;

            // A null list means the model has not yet said what the cause leaves unexplained. An
            // empty list means it explains everything, so null and empty lead to different
            // messages.
            if (confirmed.Unexplained is null)
            {
                return "You marked a cause confirmed: " + confirmed.Operation + " at " + location + why +
                       "Before you conclude, hold it against EVERYTHING the user reported, not only the part this " +
                       "line decides: does this cause, on its own, produce every part of it? Restate the candidate " +
                       "with \"unexplained\": [] if it does, or list in \"unexplained\" each reported part it does not " +
                       "account for. A cause that leaves part of the symptom unexplained is usually where the symptom " +
                       "shows, not where it starts." + laterWrites;
            }

            // Only the first unexplained item is named as the next thing to trace, even when
            // several are listed.
            if (confirmed.Unexplained.Count > 0)
            {
                return $"You confirmed {confirmed.Operation} at {location}, and you said it does not explain: " +
                       string.Join("; ", confirmed.Unexplained) +
                       ". So it is not the whole cause yet - it may be where the symptom shows rather than where it " +
                       "starts. Do not conclude: trace " + confirmed.Unexplained[0] +
                       " to where it is produced - the value or the rows behind it - and find what makes it so, " +
                       "adding that operation as a candidate. If the confirmed operation does account for it after " +
                       "all, restate it with \"unexplained\": [] and conclude. If what it leaves unexplained is about " +
                       "the user's data, name the data state your cause needs (for example \"the one that survives is " +
                       "the one with no X row\"), restate it with \"unexplained\": [] and conclude.";
            }

            // This is reached only when the source is placed and linked and the unexplained list
            // is empty.
            return "You have CONFIRMED a cause: " + confirmed.Operation + " at " + location + why +
                   "Conclude now, and give the divergence: what the user expected, what this code actually produces " +
                   "for their input, and the file and line where the two part company. Whatever is still unexamined " +
                   "is moot - a proven cause is not made more certain by ruling out the others, and looking again is " +
                   "how a confirmed finding gets talked back down into a maybe. If you no longer believe it, say that " +
                   "and mark it eliminated with the reason; what you must not do is leave it confirmed and keep " +
                   "searching." + laterWrites +
                   " Add \"fix_shape\":{\"matches\":\"code in this project that already does the same job correctly, " +
                   "if any\",\"keep_including\":[cases the fix must still include],\"keep_excluding\":[cases it must " +
                   "still leave out]} - what the fix has to match and keep, taken from the code and the report, so " +
                   "the change is planned against it.";
        }

        // The ledger is asked for its next unexamined candidate, with the working file passed
        // along; workingFile may be null.
        var next = ledger.NextUnexaminedIn(workingFile);
        if (next is null)
        {
            if (ledger.Confirmed is null)
            {
                // Every located candidate is settled but a lead with no line remains, so the model
                // is asked to locate it or eliminate it as not present.
                var lead = ledger.NextUnlocatedLead;
                if (lead is not null)
                {
                    return $"Plan so far: {ledger.Describe()}. Everything with a line is settled. What is left " +
                           $"names no line: {lead.Operation} in {lead.Path}. A candidate you cannot " +
                           "be examined, so settle this one by LOCATING it: find the line that operation is on and " +
                           "restate the candidate with that line, or, if the operation is not in this code at all, " +
                           "mark it \"eliminated\" with \"not present\" as the reason. If you already ruled out a " +
                           "located candidate that does the same thing, this is that one and it is eliminated too. Do " +
                           "not search for it a third time without recording one of those two outcomes.";
                }
            }

            if (ledger.Confirmed is not null)
            {
                return "Every candidate is settled: " + ledger.Describe() +
                       ". Conclude now — give the divergence (expected, actual, path, line). Looking again cannot " +
                       "add to a list with nothing open on it.";
            }

            // No open candidate and no confirmed one means every candidate was eliminated. The
            // message sends the model back to its weakest elimination instead of a new search.
            return "You ruled out every candidate and confirmed none: " + ledger.Describe() +
                   ". That cannot be right — the rows ARE being lost somewhere, so one of those eliminations is " +
                   "wrong. Do not start a fresh hunt in another file; go back to the elimination you were least sure " +
                   "of and check it properly, by tracing the values it tests to where they are COMPUTED rather than " +
                   "by reasoning about what the operation looks like. A filter you dismissed because the condition " +
                   "seemed reasonable can still drop rows if the value it tests is built from one thing and compared " +
                   "against another. If you genuinely cannot settle it by reading, say so and name the evidence you " +
                   "would need.";
        }

        // Unlike the no-plan message, this branch text comes near the end. It tells the model that
        // eliminating candidates on the wrong path reopens the list.
        var branch = string.IsNullOrWhiteSpace(branchValues)
            ? string.Empty
            : " " + branchValues + " Check your candidates are on the branch that serves the report the user " +
              "named: a method that merely resembles the symptom is not the one that produced it. If they are on " +
              "the wrong branch, mark them \"eliminated\" with \"wrong path\" as the reason — the list reopens once " +
              "nothing is left unexamined, and you can enumerate on the right one.";
        // Example: Count 4 and UnexaminedCount 3 give "1 of 4 settled".
        var settled = ledger.Count - ledger.UnexaminedCount;
        var nextLocation = next.Line is null ? next.Path : $"{next.Path}:{next.Line}";
        // There are three cases. Blank data tables add nothing. A value that starts with
        // "UNREACHABLE:" (compared ordinally) says the database is down. Any other value is
        // embedded as the list of tables that query_data can read.
        var data = string.IsNullOrWhiteSpace(dataTables)
            ? string.Empty
            : dataTables.StartsWith("UNREACHABLE:", StringComparison.Ordinal)
                ? " This workspace declares a database but it is NOT RUNNING, so no query can settle anything here. " +
                  "If this candidate turns on what the data contains, that is your answer: say which value you " +
                  "would need and that the database was unavailable to check it. Do not leave it open and do not " +
                  "keep reading in the hope the code will say."
                : " Before reaching for data at all, ask whether the defect is provable WITHOUT it: two values " +
                  "combined while ranging over different sets is wrong for every input, and needs no row to " +
                  "demonstrate. A data question is a weaker finding — it explains three particular records rather " +
                  "than the code. If you genuinely need an instance, prefer seeding one in this project's own test " +
                  "harness over querying live data. Only if neither applies, this workspace has a database holding: " +
                  dataTables + ", readable with query_data inside a transaction that is always rolled back.";
        // The first hop, when given, is quoted so the model continues from those sources instead
        // of tracing them again.
        var hop = string.IsNullOrWhiteSpace(firstHop)
            ? string.Empty
            : " The first hop is already done: " + firstHop + " Follow each of those to what IT is built from, " +
              "and compare the sources. The question that settles it is SCOPE: over what set is each value " +
              "computed — one row, one item, every row of the group, every fulfilment? Two values combined in one " +
              "expression while ranging over DIFFERENT sets is a defect by construction, true for every input, and " +
              "you can state it without seeing any data. Do not accept a value because its NAME sounds right: a " +
              "field called a total that holds only the first item is exactly the shape this hides in.";
        // The stalled text goes at the very front and ends with a space, so it joins cleanly to
        // "Plan so far". It is empty until callsWithoutSettling reaches
        // CallsWithoutSettlingBeforeRepeatingPlan.
        var stalled = callsWithoutSettling < CallsWithoutSettlingBeforeRepeatingPlan
            ? string.Empty
            : $"{callsWithoutSettling} calls have passed and nothing on this list has moved. Reading more " +
              "code is not settling a candidate, and you may already have what settles this one: if your own " +
              "reasoning this run reached a mismatch, that IS the finding — mark it \"confirmed\" and say it, " +
              "rather than looking for further agreement. If instead you cannot settle it by reading, mark it " +
              "\"eliminated\" with that as the reason and move on. Leaving it open and reading on is the one " +
              "option that cannot end. ";
        // The two-mechanisms reminder is added to every next-candidate message, with no condition.
        var mechanisms = " Keep both mechanisms in view while you settle it: rows the user expected can go missing " +
                         "because something MERGED them or because something DROPPED them, and those are the only " +
                         "two. So \"this cannot merge rows\" does not rule out a filter, and \"this does not filter\" " +
                         "does not rule out a grouping - each only rules out one of the two. A predicate that can drop " +
                         "one row can drop two, which is the whole symptom when three became one.";
        // Both this text and the next one are added only when the next candidate lists the values
        // it turns on. A candidate without values gets neither.
        var awkward = next.Values is { Count: > 0 }
            ? " Name the input that would make this operation drop the user's rows - the awkward case, not the " +
              "simple one: the record with several children, the one already partly processed, the one at a " +
              "boundary. A predicate that is harmless for the easy instance can still be the defect for the awkward " +
              "one, and checking the easy instance proves nothing. If you cannot rule that input out by reading, " +
              "BUILD it and run it in this project's own harness, then settle this candidate on what you observed."
            : string.Empty;
        // The property pattern both tests for at least one value and binds the list, so the join
        // below can read it without another null check.
        var alike = next.Values is { Count: > 0 } values
            ? " This one turns on " + string.Join(" and ", values) + ". If you rule it out because the user's rows " +
              "are alike, name the field you are assuming equal and where the user said it was: they named the " +
              "fields they NOTICED, not every field that matches, and two records sharing a name can differ in " +
              "every quantity behind it. \"They are identical so they decide identically\" is your own inference, " +
              "and it is the one that hides a defect in a value the user never mentioned. An elimination that rests " +
              "on something the user did not say was the same is not an elimination."
            : string.Empty;

        // The suffixes are joined in a fixed order: awkward input, mechanisms, alike, branch, hop
        // and data. Each is empty or starts with a space, so skipping one leaves no double space.
        return stalled +
               $"Plan so far: {ledger.Describe()}. That is {settled} of {ledger.Count} settled. Take the next " +
               $"one: {next.Operation} at {nextLocation}. To settle it, trace its value BACKWARDS to where it is " +
               "computed — find what assigns it, then what that is built from — and say whether it can drop the " +
               "user's rows. Searching forwards for more code cannot settle a candidate; following the value back " +
               "to its source can, and it ends. Then return the list again with this one marked \"eliminated\" " +
               "(saying why) or \"confirmed\". Do not list more GUESSES while any of these are open - a guess with " +
               "no line waits until this list is settled. But if your reasoning has found the operation that " +
               "produces the symptom and it is not on this list, add it WITH its file and line: a candidate with " +
               "its file and line is always admitted, and it is how a list started on the wrong path is corrected. " +
               "An investigation converges by settling what it has; a run that lists five more each turn than it " +
               "settles can never finish." +
               awkward + mechanisms + alike + branch + hop + data;
    }

    internal static string EvaluationSteer(IReadOnlyCollection<string> readFiles)
    {
        // As in the plan steer, only the first three read files are named, and "the code you have
        // read" stands in when the collection is empty.
        var files = readFiles.Count == 0 ? "the code you have read" : string.Join(", ", readFiles.Take(3));
        return "You have resolved and read the relevant code (" + files + "). Finding it was the first half; the " +
               "second half is working out what it DOES. Before searching for anything else, take the input the " +
               "user reported and walk it through that code line by line: what the user expected, what the code " +
               "actually produces for that input, and the exact line where the two part company. Searching for " +
               "another pattern cannot answer this — you already have the code that decides it. If the answer " +
               "depends on a value you cannot see in the source, query the data or say what evidence you would need.";
    }

    /// <summary>
    /// This steer is given once, only after a file has been read and the unproductive count reaches
    /// UnproductiveCallsBeforeEvaluating.
    /// </summary>
    internal static bool ShouldSteerToEvaluation(int filesRead, int unproductiveCallCount, bool alreadySteered)
        => !alreadySteered && filesRead > 0 && unproductiveCallCount >= UnproductiveCallsBeforeEvaluating;

    /// <summary>
    /// All three fields must hold text that is not whitespace. The line number is not part of this
    /// check.
    /// </summary>
    internal static bool DivergenceIsComplete(string? expected, string? actual, string? path)
        => !string.IsNullOrWhiteSpace(expected)
           && !string.IsNullOrWhiteSpace(actual)
           && !string.IsNullOrWhiteSpace(path);

    /// <summary>
    /// A defect investigation that read code owes a divergence, unless it ends in a patch proposal, a plan
    /// or a clarification request.
    /// </summary>
    internal static bool ConclusionOwesADivergence(string? finalKind, int filesRead, InvestigationIntent intent)
    {
        // Only the two defect intents can owe a divergence.
        if (intent is not (InvestigationIntent.LocalizedFix or InvestigationIntent.BugInvestigation))
        {
            return false;
        }

        // A run that read no file has no code to walk the input through, so it is not asked for a
        // divergence.
        if (filesRead <= 0)
        {
            return false;
        }

        // A null kind becomes empty text and so does owe a divergence. The kind is trimmed and
        // compared ignoring case, so " Plan " is exempt like "plan".
        var kind = (finalKind ?? string.Empty).Trim();
        return !kind.Equals("patch_proposal", StringComparison.OrdinalIgnoreCase)
               && !kind.Equals("plan", StringComparison.OrdinalIgnoreCase)
               && !kind.Equals("clarification_request", StringComparison.OrdinalIgnoreCase);
    }

    internal static string DescribeMissingDivergence(CandidateLedger? ledger = null)
    {
        // The open list is added only when unexamined candidates remain. It repeats the ledger's
        // description so the model sees what it skipped.
        var openList = ledger is not null && ledger.UnexaminedCount > 0
            ? $" You also have {ledger.UnexaminedCount} candidate(s) you never examined: {ledger.Describe()}. " +
              "Settle those first, or say in your answer that they are untested — a conclusion that omits its own " +
              "open list reads as more settled than it is."
            : string.Empty;
        return "This conclusion says WHERE you looked, not WHAT is wrong. A defect finding needs three things, as " +
               "fields on your final decision: \"divergence\":{\"expected\":\"what should happen for the input the " +
               "user reported\",\"actual\":\"what this code produces for it\",\"path\":\"file\",\"line\":N}. Walk the " +
               "reported input through the code you have already read and fill them in. If reading cannot settle " +
               "it, say which evidence would — that is a complete answer too, and naming the place on its own is " +
               "not." + openList;
    }

    internal static string StagnationHint(
        int unproductiveCallCount, int filesRead, IReadOnlyCollection<string>? matchedButUnread = null)
    {
        // Matches with no reads get their own message, naming up to four matched files to open.
        // This takes priority over the generic exits.
        if (filesRead == 0 && matchedButUnread is { Count: > 0 })
        {
            var matched = string.Join(", ", matchedButUnread.Take(4));
            return $"The last {unproductiveCallCount} calls surfaced nothing you had not already seen, and you " +
                   $"have not opened a single file. You already matched: {matched}. Searching again cannot tell " +
                   "you what is inside them — read one, starting with whichever your objective points at. A match " +
                   "is a pointer; the answer is in the code it points to.";
        }

        var lead = $"The last {unproductiveCallCount} calls surfaced nothing you had not already seen. " +
                   "Reading another file and hoping is the one move that cannot help here. Take one of these exits.";
        var clarify = " If the objective names something you cannot find in this repository, or is ambiguous, " +
                      "return {\"action\":\"final\",\"kind\":\"clarification_request\"} with a specific question — " +
                      "name the candidates you did find and ask which one is meant.";
        // With nothing read and nothing matched, only the clarification exit is offered, since
        // there is no established code to report on.
        if (filesRead == 0)
        {
            return lead + clarify;
        }

        return lead + clarify +
               " If you HAVE found the relevant code and simply cannot settle it by reading — the answer depends on " +
               "a value at runtime, a row count, a configured setting — then report that and finish: give the file " +
               "and lines you established, what you ruled out, and what evidence would settle the rest. That is a " +
               "useful answer. Continuing to search is not.";
    }

    // Whether a search result showed any line the run had not seen before. A result that cannot be read
    // as a list of matches counts as new.
    private static bool SearchFoundUnreadLines(ReadCoverage coverage, string? observation)
    {
        // An empty or null observation makes the parser throw JsonException, which is caught
        // below, so such a result counts as new.
        try
        {
            using var document = JsonDocument.Parse(observation ?? string.Empty);
            // The expected shape is {"output":{"matches":[{"path":"...","lines":[{"line":N}]}]}}.
            // Any other top-level shape counts as new, so progress is never wrongly reported as
            // stalled.
            if (!document.RootElement.TryGetProperty("output", out var output)
                || output.ValueKind != JsonValueKind.Object
                || !output.TryGetProperty("matches", out var matches)
                || matches.ValueKind != JsonValueKind.Array)
            {
                return true;
            }

            // An empty matches array leaves this false, so a search with no hits counts as
            // revealing nothing.
            var revealed = false;
            foreach (var match in matches.EnumerateArray())
            {
                if (!match.TryGetProperty("path", out var pathElement)
                    || pathElement.ValueKind != JsonValueKind.String
                    || !match.TryGetProperty("lines", out var lines)
                    || lines.ValueKind != JsonValueKind.Array)
                {
                    // A malformed match entry is skipped instead of counted as new. This differs
                    // from a malformed top level, which counts as new.
                    continue;
                }

                var path = pathElement.GetString() ?? string.Empty;
                foreach (var hit in lines.EnumerateArray())
                {
                    // Line values that are not numbers, or that do not fit in an Int32, are
                    // skipped silently.
                    if (hit.TryGetProperty("line", out var lineElement)
                        && lineElement.ValueKind == JsonValueKind.Number
                        && lineElement.TryGetInt32(out var line))
                    {
                        // The |= operator does not short-circuit, so every hit is recorded in
                        // coverage even after one was already new. With || the later lines would
                        // not be recorded.
                        revealed |= coverage.RevealedNewLines(path, line, line);
                    }
                }
            }

            return revealed;
        }
        catch (JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// This overload runs the full window recording and discards its two out values, for callers
    /// that only need the returned flag.
    /// </summary>
    private static bool RecordReadWindow(ReadCoverage coverage, string file, string? observation, JsonElement arguments)
        => RecordReadWindow(coverage, file, observation, arguments, out _, out _);
}
