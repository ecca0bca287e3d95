namespace GarneTo.Api.Core.Agent.Verification;

/// <param name="Explanation">What the check actually showed, in plain words.</param>
public sealed record SymptomCheck(SymptomVerdict Verdict, string Explanation)
{
    /// <summary>
    /// The check verifies a symptom by switching a route on and automating it, which means the app has to
    /// start, and it does not answer questions of the form "is the feature blank, or is the server not
    /// running?". When the app cannot come up, it says so here and a person has to look instead.
    /// </summary>
    public string? NextObjective { get; init; }

    /// <summary>
    /// Unknown rather than a pass or fail, because the app could not be exercised at all.
    /// </summary>
    public static SymptomCheck Inconclusive(string why) => new(SymptomVerdict.Unknown, why);
}

/// <summary>Did the change cause the application to fail when it was started?</summary>
/// <param name="CausedByTheChange">False is "the server failed to start" - a missing variable or an unreachable service, and nothing to do with the edit.</param>
/// <param name="Why">One sentence naming what failed.</param>
public sealed record RunFailureVerdict(bool CausedByTheChange, string Why);
