namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Why the reported failure is there: <see cref="ForTheReportedReason"/> says whether the test failed for the reported
/// behaviour - its assertion about it fired - and <see cref="Why"/> is the judgment said in a sentence.
/// </summary>
public sealed record RedFailureVerdict(
    bool ForTheReportedReason,
    string Why,
    IReadOnlyList<NeighbourFailure> OtherFailingTests = null,
    string FailedAt = null)
{
    /// <summary>
    /// The judgement of a promoted test (<see cref="RedFailureJudgeInput"/>): "valid_independent_red",
    /// "not_independent", "wrong_reason" or "judge_unavailable"; null for the reported-reason form.
    /// </summary>
    public string? Disposition { get; init; }
}

/// <summary>
/// A test in the same file that failed together with the one asserting the reported behaviour, with
/// what its failure shows the code doing wrong - and whether the user says that case works today, so the
/// test asserts behaviour the app has rather than behaviour the user never described.
/// </summary>
public sealed record NeighbourFailure(string Test, string Shows, bool UserSaysItWorks = false);
