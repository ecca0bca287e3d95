/*
 * Rebuilds a saved investigation state for a new run. It keeps only evidence whose file content is
 * unchanged, drops findings that rest on anything else, and reopens the answered questions those
 * findings supported. Planning fields are cleared and readiness returns to Investigating, so work
 * resumes from the surviving evidence.
 */
namespace GarneTo.Api.Core.Agent;

internal static class InvestigationStateContinuity
{
    internal static InvestigationState Resume(InvestigationState previous, Func<string, string?> currentHash)
    {
        // A source survives only if it succeeded and its recorded hash equals, by ordinal
        // comparison, currentHash for its path; a null current hash never matches.
        var reusedSources = previous.EvidenceSources.Where(source =>
            source.Path is not null && source.ContentHash is not null && source.Succeeded
            && string.Equals(source.ContentHash, currentHash(source.Path), StringComparison.Ordinal)).ToArray();
        var sourceIds = reusedSources.Select(source => source.Id).ToHashSet(StringComparer.Ordinal);
        var findings = previous.Findings.Where(f => f.ObservationIds.All(sourceIds.Contains)).ToArray();
        // Findings split on whether every cited observation survived. A finding with no
        // observation IDs counts as kept, never as stale.
        var staleFindings = previous.Findings.Where(f => f.ObservationIds.Any(id => !sourceIds.Contains(id))).ToArray();
        var staleQuestionIds = staleFindings.Where(static f => f.QuestionId is not null).Select(static f => f.QuestionId!)
            .ToHashSet(StringComparer.Ordinal);
        // A stale finding without a question link cannot be traced to one question, so it reopens
        // every answered question.
        var hasUnlinkedStaleFinding = staleFindings.Any(static f => f.QuestionId is null);
        var questions = previous.Questions.Select(question =>
            question.Status == InvestigationQuestionStatus.Answered && (hasUnlinkedStaleFinding || staleQuestionIds.Contains(question.Id))
                ? question with { Status = InvestigationQuestionStatus.Open } : question).ToArray();
        return previous with
        {
            EvidenceSources = reusedSources,
            Findings = findings,
            Questions = questions,
            ActiveQuestionId = questions.FirstOrDefault(q => q.Status == InvestigationQuestionStatus.Open)?.Id,
            Assumptions = previous.Assumptions.Concat(staleFindings.Select(f => "Prior finding requires revalidation: " + f.Claim)).ToArray(),
            NextAction = null,
            ActionBasis = null,
            Progress = null,
            Handoff = null,
            Readiness = InvestigationReadiness.Investigating
        };
    }
}
