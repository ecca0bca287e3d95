/*
 * Decides how a new prompt relates to the session's prior work by running an ordered chain of
 * deterministic checks, where the first match wins. An explicit requested relation is checked
 * first, then work-item ids. After that come text heuristics over the lowercased input: no active
 * objective gives NewTask, then branch phrases, short clarification replies, a mention of the
 * target file's name, continuation phrases and token overlap with the objective. Anything left
 * over becomes ActiveContinuation. Each outcome is logged with its reason, and the result is
 * returned as an already completed Task because no step awaits.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Classifies the relation between a new prompt and prior session context.
/// Uses deterministic signals only — no model calls, no embedding, no ML.
/// </summary>
public sealed class PromptRelationResolver : IPromptRelationResolver
{
    /// <summary>
    /// Triggers are matched as substrings anywhere in the input, not as whole words. For example,
    /// "more" also matches "furthermore".
    /// </summary>
    private static readonly string[] ContinuationTriggers =
    {
        "continue", "keep going", "go on", "next", "proceed",
        "as before", "same", "again", "more", "further"
    };

    /// <summary>
    /// These are also substring matches, so "no" matches inside "know" and "now". They are only
    /// consulted for inputs of at most 100 characters that carry no target path or sections.
    /// </summary>
    private static readonly string[] ClarificationPatterns =
    {
        "yes", "no", "ok", "okay", "sure", "go ahead", "approved",
        "looks good", "that works", "correct", "right", "done"
    };

    /// <summary>
    /// Branch phrases are tested before the clarification and continuation checks, so "start over
    /// and continue" yields BranchFromPrior.
    /// </summary>
    private static readonly string[] BranchTriggers =
    {
        "new task", "different", "instead", "switch to", "change to",
        "start over", "new objective", "forget that", "ignore previous"
    };

    private readonly ILogger<PromptRelationResolver> _logger;

    public PromptRelationResolver(ILogger<PromptRelationResolver> logger)
    {
        _logger = logger;
    }

    public Task<ContinuationMode> ResolveAsync(
        AgentRequest request,
        SessionContextRecord existingContext,
        CancellationToken cancellationToken = default)
    {
        // This is the only cancellation check, since everything after it runs synchronously.
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Explicit continuation context takes highest priority
        if (TryResolveExplicitRelation(request, out var explicitMode))
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result={Result} reason=ExplicitContinuationContext parentTaskId={ParentTaskId} artifactTarget={ArtifactTarget}",
                request.SessionId ?? "<none>", explicitMode,
                request.Continuation?.ParentTaskId ?? "<none>",
                request.Continuation?.ArtifactTargetPath ?? request.TargetPath ?? "<none>");
            return Task.FromResult(explicitMode);
        }

        // 2. Work item ID present + matches or differs from the active work item
        if (TryResolveWorkItemRelation(request, existingContext, out var workItemMode))
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result={Result} reason=WorkItemRelation workItemId={WorkItemId} activeWorkItemId={ActiveWorkItemId}",
                request.SessionId ?? "<none>", workItemMode,
                request.WorkItemId ?? "<none>",
                existingContext?.ActiveWorkItemId ?? "<none>");
            return Task.FromResult(workItemMode);
        }

        // The tokens, overlap count and ratio computed here only feed the log messages.
        // IsNarrowedContinuation recomputes its own overlap.
        var normalized = NormalizeInput(request);
        var rawLength = normalized.Length;
        var hasTargetPath = !string.IsNullOrWhiteSpace(request.TargetPath);
        var hasSections = request.RelevantSections is { Count: > 0 };
        // A null existingContext or a context without an active objective makes this false, which
        // sends every text-based request to NewTask at step 3.
        var hasActiveObjective = existingContext?.HasActiveObjective ?? false;
        var objective = existingContext?.ActiveObjective ?? string.Empty;

        var inputTokens = Tokenize(normalized);
        var objectiveTokens = hasActiveObjective ? Tokenize(objective) : new List<string>();
        // Counts the distinct input tokens that also appear in the objective. For example, input
        // "fix login tests" against the objective "fix the login page" gives an overlap of 2 and a
        // ratio of 2/3 ≈ 0.67.
        var overlapCount = objectiveTokens.Count > 0
            ? inputTokens.Count(t => objectiveTokens.Contains(t, StringComparer.OrdinalIgnoreCase))
            : 0;
        var overlapRatio = inputTokens.Count > 0
            ? (double)overlapCount / inputTokens.Count
            : 0;

        // 3. No active objective → NewTask
        if (!hasActiveObjective)
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=NewTask reason=NoActiveObjective inputLength={InputLength} hasTargetPath={HasTargetPath} hasSections={HasSections}",
                request.SessionId ?? "<none>", rawLength, hasTargetPath, hasSections);
            return Task.FromResult(ContinuationMode.NewTask);
        }

        // 4. Explicit branch triggers
        if (ContainsAnyTrigger(normalized, BranchTriggers))
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=BranchFromPrior reason=BranchTrigger inputLength={InputLength} activeObjective=\"{ActiveObjective}\"",
                request.SessionId ?? "<none>", rawLength, TruncateForLog(objective, 80));
            return Task.FromResult(ContinuationMode.BranchFromPrior);
        }

        // 5. Clarification patterns (short replies without target path or sections)
        if (IsClarificationResponse(normalized, request))
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=ClarificationResponse reason=ShortPatternMatch inputLength={InputLength} hasTargetPath={HasTargetPath}",
                request.SessionId ?? "<none>", rawLength, hasTargetPath);
            return Task.FromResult(ContinuationMode.ClarificationResponse);
        }

        // 6. Artifact update indicators (target path present, works on same artifact)
        if (hasTargetPath && IsArtifactUpdate(normalized, request.TargetPath!))
        {
            // The target path's file name, without its extension, must appear in the input. For
            // example, with TargetPath "docs/Plan.md", the input "update the plan" matches on
            // "plan".
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=ArtifactUpdate reason=TargetPathMatch targetPath={TargetPath} inputLength={InputLength}",
                request.SessionId ?? "<none>", request.TargetPath, rawLength);
            return Task.FromResult(ContinuationMode.ArtifactUpdate);
        }

        // 7. Active continuation indicators (saying continue, next, proceed, etc.)
        if (ContainsAnyTrigger(normalized, ContinuationTriggers))
        {
            // This check runs after the artifact check, so "continue the plan" with a Plan.md
            // target resolves to ArtifactUpdate rather than here.
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=ActiveContinuation reason=ContinuationTrigger inputLength={InputLength} tokenOverlap={TokenOverlap} overlapRatio={OverlapRatio:F2}",
                request.SessionId ?? "<none>", rawLength, overlapCount, overlapRatio);
            return Task.FromResult(ContinuationMode.ActiveContinuation);
        }

        // 8. Narrowed continuation (short follow-up, high overlap ratio with the objective)
        if (IsNarrowedContinuation(normalized, existingContext))
        {
            _logger.LogInformation(
                "RelationResolution: sessionId={SessionId} result=NarrowedContinuation reason=HighTokenOverlap inputLength={InputLength} tokenOverlap={TokenOverlap} overlapRatio={OverlapRatio:F2} activeObjective=\"{ActiveObjective}\"",
                request.SessionId ?? "<none>", rawLength, overlapCount, overlapRatio,
                TruncateForLog(objective, 80));
            return Task.FromResult(ContinuationMode.NarrowedContinuation);
        }

        // 9. Default: if there IS an active objective and the input is NOT a
        //    clear branch or new-task signal, treat it as an active continuation.
        //    This ensures multi-turn sessions work naturally — the user's next
        //    message continues the prior investigation unless there is a strong
        //    reason to treat it as a new task.
        _logger.LogInformation(
            "RelationResolution: sessionId={SessionId} result=ActiveContinuation reason=DefaultWithContext inputLength={InputLength} tokenOverlap={TokenOverlap} overlapRatio={OverlapRatio:F2} activeObjective=\"{ActiveObjective}\"",
            request.SessionId ?? "<none>", rawLength, overlapCount, overlapRatio,
            TruncateForLog(objective, 80));
        // This is reached only when there is an active objective and no earlier rule matched.
        return Task.FromResult(ContinuationMode.ActiveContinuation);
    }

    private static string NormalizeInput(AgentRequest request)
    {
        // Falls back to OriginalInput only when Input is blank. If both are missing, the result is
        // an empty string, which matches no trigger and produces no tokens.
        var raw = string.IsNullOrWhiteSpace(request.Input) ? request.OriginalInput ?? string.Empty : request.Input;
        return raw.Trim().ToLowerInvariant();
    }

    private static bool TryResolveExplicitRelation(AgentRequest request, out ContinuationMode mode)
    {
        // A relation value not listed below falls through to the false return, which leaves
        // classification to the later rules.
        if (request.Continuation?.RequestedRelation is { } requestedRelation)
        {
            switch (requestedRelation)
            {
                case AgentContinuationRelation.NewTask:
                    mode = ContinuationMode.NewTask;
                    return true;
                case AgentContinuationRelation.ActiveContinuation:
                    mode = ContinuationMode.ActiveContinuation;
                    return true;
                case AgentContinuationRelation.ArtifactUpdate:
                    mode = ContinuationMode.ArtifactUpdate;
                    return true;
                case AgentContinuationRelation.BranchFromPrior:
                    mode = ContinuationMode.BranchFromPrior;
                    return true;
                case AgentContinuationRelation.ClarificationResponse:
                    mode = ContinuationMode.ClarificationResponse;
                    return true;
                case AgentContinuationRelation.NarrowedContinuation:
                    mode = ContinuationMode.NarrowedContinuation;
                    return true;
            }
        }

        // The out parameter must be assigned, so NewTask is set here; the false return tells
        // callers to ignore it.
        mode = ContinuationMode.NewTask;
        return false;
    }

    private static bool ContainsAnyTrigger(string input, string[] triggers)
        => triggers.Any(trigger => input.Contains(trigger, StringComparison.OrdinalIgnoreCase));

    private static bool IsClarificationResponse(string input, AgentRequest request)
    {
        // The 100-character limit applies to the trimmed, lowercased input.
        if (input.Length > 100)
            return false;

        if (ContainsAnyTrigger(input, ClarificationPatterns))
        {
            // A clarification word together with a target path or sections is not treated as a
            // reply, so such requests continue on to the artifact and continuation checks.
            var hasClarificationContext = !string.IsNullOrWhiteSpace(request.TargetPath)
                || request.RelevantSections is { Count: > 0 };
            return !hasClarificationContext;
        }

        return false;
    }

    private static bool IsArtifactUpdate(string input, string targetPath)
    {
        // A path that ends in a separator, such as "src/", yields an empty name, so it never
        // counts as an artifact update.
        var fileName = Path.GetFileNameWithoutExtension(targetPath);
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        return input.Contains(fileName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNarrowedContinuation(string input, SessionContextRecord existingContext)
    {
        // The overlap ratio must be strictly above 0.5. For example, 2 of 4 input tokens found in
        // the objective gives exactly 0.5, which fails.
        if (input.Length > 200)
            return false;

        var inputTokens = Tokenize(input);
        // Dereferencing the context is reached only after step 3 has confirmed an active
        // objective.
        var objectiveTokens = Tokenize(existingContext.ActiveObjective);

        if (inputTokens.Count == 0 || objectiveTokens.Count == 0)
            return false;

        var overlap = inputTokens.Count(t => objectiveTokens.Contains(t, StringComparer.OrdinalIgnoreCase));
        var ratio = (double)overlap / inputTokens.Count;

        return ratio > 0.5;
    }

    private static bool TryResolveWorkItemRelation(
        AgentRequest request,
        SessionContextRecord? existingContext,
        out ContinuationMode mode)
    {
        mode = ContinuationMode.NewTask;

        // When a relation is set, step 1 has already returned false for it, so this call also
        // returns false and skips the work-item checks below.
        if (request.Continuation?.RequestedRelation is not null)
            return TryResolveExplicitRelation(request, out mode);

        // Work-item ids are compared case-insensitively, so "WI-7" and "wi-7" count as the same
        // item and give ActiveContinuation.
        if (!string.IsNullOrWhiteSpace(request.WorkItemId)
            && existingContext is not null
            && string.Equals(request.WorkItemId, existingContext.ActiveWorkItemId, StringComparison.OrdinalIgnoreCase))
        {
            mode = ContinuationMode.ActiveContinuation;
            return true;
        }

        // Differing ids mean a branch only when the context has its own active work item. If it
        // has none, the request falls through to the text heuristics.
        if (!string.IsNullOrWhiteSpace(request.WorkItemId)
            && existingContext is not null
            && !string.IsNullOrWhiteSpace(existingContext.ActiveWorkItemId)
            && !string.Equals(request.WorkItemId, existingContext.ActiveWorkItemId, StringComparison.OrdinalIgnoreCase))
        {
            mode = ContinuationMode.BranchFromPrior;
            return true;
        }

        return false;
    }

    private static string TruncateForLog(string? value, int maxLength)
    {
        // Values within the limit, empty values and null are returned unchanged, with null turned
        // into an empty string.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value ?? string.Empty;

        // Truncated results are maxLength + 3 characters long because of the appended ellipsis.
        return value[..maxLength] + "...";
    }

    private static List<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        // Splits on whitespace and common punctuation, drops one-character tokens, lowercases and
        // removes duplicates. For example, "Fix the login-page, a test." gives fix, the,
        // login-page, test, since hyphens do not split. Repeated words count once in overlap
        // ratios.
        return text.Split(
                new[] { ' ', '\t', '\n', '\r', ',', '.', '!', '?', ';', ':', '(', ')', '[', ']', '{', '}' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length > 1)
            .Select(t => t.ToLowerInvariant())
            .Distinct()
            .ToList();
    }
}
