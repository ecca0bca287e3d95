/*
 * Turns an LLM investigation result into the text and payloads the agent passes on.
 * WithTheFailingTest appends a note about an already-failing test to a cause. ComposeForChange
 * builds a markdown account of hypotheses, the proposed fix, the fix shape, located defects and
 * candidates. The Attach methods copy notices and findings onto an AgentResponse without replacing
 * values it already holds, and StopReason maps the result's flags to a fixed set of codes that
 * StoppedFindings stamps onto the findings. Compose and Findings rank hypotheses the same way:
 * rejected and blank ones are dropped, supported ones come first, then higher confidence, and
 * duplicates are removed.
 */
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.TestGeneration;

namespace GarneTo.Api.Core.Agent;

public static class InvestigationDiagnosis
{
    /// <summary>
    /// Compose and Findings both use the hypothesis cap; Compose uses the defect cap for its bug
    /// findings.
    /// </summary>
    private const int MaximumHypotheses = 3;
    private const int MaximumDefects = 5;

    public const string Heading = "**What the investigation found:**";
    public const string FixHeading = "**The fix the investigation found:**";

    private const int MaximumFixCharacters = 12_000;

    public const string FailingTestHeading =
        "**The failing test for the user's scenario is already written:**";

    public static string WithTheFailingTest(string cause, RedGateResult? established)
    {
        // The cause comes back unchanged unless the red gate reports FailedAsExpected with a test
        // whose RelativePath is not blank; a null result, any other outcome or a missing test adds
        // nothing.
        if (established is not { Outcome: RedGateOutcome.FailedAsExpected, Test: { } test } || string.IsNullOrWhiteSpace(test.RelativePath))
        {
            return cause;
        }

        // The cause's trailing whitespace is trimmed and the note follows after a blank line. It
        // tells the model the test already exists, so it plans none.
        return cause.TrimEnd()
            + Environment.NewLine + Environment.NewLine
            + FailingTestHeading + " " + test.RelativePath
            + " fails now for the reported reason. The fix must make it pass; it is "
            + "not part of the change, so plan no test.";
    }

    public static string? ComposeForChange(LlmInvestigationResult investigation) => Compose(investigation, forTheChange: true);

    private static string? Compose(LlmInvestigationResult investigation, bool forTheChange)
    {
        // When any hypothesis is Supported, the second filter below also drops every hypothesis
        // still at the enum's default status, so only those with a decided status reach the text.
        var anySupported = investigation.Hypotheses.Any(hypothesis => hypothesis.Status == InvestigationHypothesisStatus.Supported);

        // DistinctBy keeps the first copy of each trimmed statement after ordering, so a duplicate
        // keeps its supported or higher-confidence copy before Take cuts to three.
        var hypotheses = investigation.Hypotheses
            .Where(hypothesis => hypothesis.Status != InvestigationHypothesisStatus.Rejected && !string.IsNullOrWhiteSpace(hypothesis.Statement))
            .Where(hypothesis => !(forTheChange && anySupported) || hypothesis.Status != default(InvestigationHypothesisStatus))
            .OrderByDescending(hypothesis => hypothesis.Status == InvestigationHypothesisStatus.Supported)
            .ThenByDescending(hypothesis => hypothesis.Confidence)
            .DistinctBy(hypothesis => hypothesis.Statement.Trim(), StringComparer.Ordinal)
            .Take(MaximumHypotheses)
            .ToArray();
        var plan = investigation.CandidatePlan?.Trim();
        // The user-visible text must carry the defects themselves - file, lines and the mistake - so
        // the confirmation names the actual bug and not only the plan the model proposed.
        var located = forTheChange
            ? investigation.ValidatedEvidence
                .Concat(investigation.Evidence)
                .Where(e => string.Equals(e.Category?.Trim(), "bug", StringComparison.OrdinalIgnoreCase))
                .Where(e => !string.IsNullOrWhiteSpace(e.Finding))
                .DistinctBy(e => e.Finding.Trim(), StringComparer.Ordinal)
                .Take(MaximumDefects)
                .ToArray()
            : [];
        // This lets the text be built even with no hypotheses, plan or defects. Because && binds
        // tighter than ||, a fix shape alone is enough whatever FinalKind is.
        var standalone = forTheChange
            && (investigation.FixShape is not null
                || investigation.FinalKind is "patch_proposal" or "root_cause"
                && !string.IsNullOrWhiteSpace(investigation.FinalContent));
        if (hypotheses.Length == 0 && string.IsNullOrWhiteSpace(plan) && located.Length == 0 && !standalone)
        {
            return null;
        }

        // Each later section starts with an empty entry, which becomes a blank line when the list
        // is joined with the platform newline.
        var builder = new List<string>(16) { Heading };
        foreach (var hypothesis in hypotheses)
        {
            var label = hypothesis.Status == InvestigationHypothesisStatus.Supported
                ? "Supported by the code read"
                : "Leading hypothesis, not confirmed";
            builder.Add("- " + label + ": " + hypothesis.Statement.Trim());
        }

        if (forTheChange && investigation.FinalKind is "patch_proposal" or "root_cause" && !string.IsNullOrWhiteSpace(investigation.FinalContent))
        {
            var fix = investigation.FinalContent.Trim();
            builder.Add(string.Empty);
            builder.Add(FixHeading);
            // For example, a 15,000-character fix shows only its first 12,000 characters, with no
            // marker that it was cut.
            builder.Add(fix.Length > MaximumFixCharacters ? fix[..MaximumFixCharacters] : fix);
        }

        // Only non-null Expected, Actual, Where and Matches get a line, and each list entry gets
        // its own bullet, so a shape with nothing set still prints the heading.
        if (forTheChange && investigation.FixShape is { } shape)
        {
            builder.Add(string.Empty);
            builder.Add("**What the fix has to do:**");
            if (shape.Expected is not null)
            {
                builder.Add("- Expected for the user's input: " + shape.Expected);
            }
            if (shape.Actual is not null)
            {
                builder.Add("- What the code produces now: " + shape.Actual);
            }
            if (shape.Where is not null)
            {
                builder.Add("- Where they part: " + shape.Where);
            }
            if (shape.Matches is not null)
            {
                builder.Add("- Match: " + shape.Matches);
            }
            foreach (var rule in shape.KeepIncluding)
            {
                builder.Add("- Must still include: " + rule);
            }
            foreach (var rule in shape.KeepExcluding)
            {
                builder.Add("- Must still leave out: " + rule);
            }
            foreach (var occurrence in shape.SameMistake)
            {
                builder.Add("- The same mistake is made here too - fix it the same way in this change: " + occurrence);
            }
        }

        // Validated evidence was concatenated ahead of plain evidence, so when both carry the same
        // trimmed finding, the validated entry is the one listed.
        if (located.Length > 0)
        {
            builder.Add(string.Empty);
            builder.Add("**Defects the investigation located (the change has to fix each one):**");
            foreach (var evidence in located)
            {
                // A blank File gives no prefix. A positive StartLine gives 'a.cs:10', and an
                // EndLine above it gives 'a.cs:10-14'. An EndLine that is null, zero or not above
                // StartLine leaves 'a.cs:10', and a null or non-positive StartLine leaves only the
                // file.
                var location = !string.IsNullOrWhiteSpace(evidence.File)
                    ? evidence.StartLine is > 0
                        ? evidence.EndLine is > 0 && evidence.EndLine > evidence.StartLine
                            ? $"{evidence.File}:{evidence.StartLine}-{evidence.EndLine}"
                            : $"{evidence.File}:{evidence.StartLine}"
                        : evidence.File
                    : null;
                builder.Add("- " + (location is null ? string.Empty : location + ": ") + evidence.Finding.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(plan))
        {
            builder.Add(string.Empty);
            builder.Add("**Candidates examined:**");
            builder.Add(plan);
        }

        return string.Join(Environment.NewLine, builder);
    }

    /// <summary>
    /// Surfaces what the investigation observed beyond the defect behind this request, on the payload
    /// the client reads, unless the response already carries notices of its own.
    /// </summary>
    public static void AttachNoticed(AgentResponse response, LlmInvestigationResult investigation)
    {
        // A response that already has notices keeps them, and a null investigation or one without
        // notices leaves Noticed untouched.
        if (response.Noticed is { Count: > 0 } || investigation is null || investigation.Noticed.Count == 0)
        {
            return;
        }

        response.Noticed = investigation.Noticed
            .Select(notice => new AgentNoticedIssue
            {
                Concern = notice.Concern,
                Where = notice.Where,
                Impact = notice.UserImpact,
                WhyNotInThisFix = notice.WhyNotInThisFix,
            })
            .ToArray();
    }

    /// <summary>
    /// Lifts the hypotheses and candidate plan the reading established into a payload the client reads
    /// rather than parses from the reply. An empty account is not attached at all.
    /// </summary>
    public static void AttachFindings(AgentResponse response, LlmInvestigationResult investigation)
    {
        // Existing findings are kept, and because Findings returns null for an empty account, the
        // property can still be null after this call.
        if (response.Findings is not null || investigation is null)
        {
            return;
        }

        response.Findings = Findings(investigation);
    }

    /// <summary>
    /// The same account, stamped with the reason the reading stopped under a closed vocabulary the
    /// client may act on. Built from the reading itself, not from reply text.
    /// </summary>
    public static AgentInvestigationFindings? StoppedFindings(LlmInvestigationResult investigation)
    {
        var reason = StopReason(investigation);
        // When there are no findings, an empty record still carries the reason, so a value comes
        // back in every case.
        return (Findings(investigation) ?? new AgentInvestigationFindings()) with { StoppedBecause = reason };
    }

    /// <summary>
    /// Checks run in priority order and the first match wins: a result that both timed out and hit
    /// the tool-call limit reports timedOut. An unconfirmed cause is excused when the reproduction
    /// confirms the lead.
    /// </summary>
    public static string StopReason(LlmInvestigationResult investigation)
    {
        if (investigation.ProviderInterrupted || investigation.ProviderFailureTerminal)
        {
            return "providerStopped";
        }

        if (investigation.TimedOut)
        {
            return "timedOut";
        }

        if (investigation.CauseStanding == InvestigationCauseStanding.Unconfirmed && !investigation.ReproductionConfirmsLead)
        {
            return "causeNotConfirmed";
        }

        if (investigation.UnverifiedEvidence.Count > 0)
        {
            return "evidenceNotVerified";
        }

        if (investigation.MaxToolCallsReached)
        {
            return "searchLimitReached";
        }

        return investigation.LifecycleStatus == InvestigationLifecycleStatus.Blocked
            ? "investigationFailed"
            : "notEnoughEvidence";
    }

    public static AgentInvestigationFindings? Findings(LlmInvestigationResult investigation)
    {
        // Same ranking as Compose without its default-status filter, keeping only the trimmed
        // statement and a Supported flag.
        var hypotheses = investigation.Hypotheses
            .Where(hypothesis => hypothesis.Status != InvestigationHypothesisStatus.Rejected && !string.IsNullOrWhiteSpace(hypothesis.Statement))
            .OrderByDescending(hypothesis => hypothesis.Status == InvestigationHypothesisStatus.Supported)
            .ThenByDescending(hypothesis => hypothesis.Confidence)
            .DistinctBy(hypothesis => hypothesis.Statement.Trim(), StringComparer.Ordinal)
            .Take(MaximumHypotheses)
            .Select(hypothesis => new AgentInvestigationHypothesis
            {
                Statement = hypothesis.Statement.Trim(),
                Supported = hypothesis.Status == InvestigationHypothesisStatus.Supported,
            })
            .ToArray();

        var plan = investigation.CandidatePlan?.Trim();
        // A blank plan is stored as null rather than as whitespace.
        return hypotheses.Length == 0 && string.IsNullOrWhiteSpace(plan)
            ? null
            : new AgentInvestigationFindings
            {
                Hypotheses = hypotheses,
                CandidatePlan = string.IsNullOrWhiteSpace(plan) ? null : plan,
            };
    }
}
