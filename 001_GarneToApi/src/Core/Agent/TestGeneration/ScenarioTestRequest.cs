namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// What to generate a scenario test FROM: the objective being scored and the evidence that shows what
/// passing it actually takes. This is the independent yardstick - it is NOT the contract's expected
/// files, NOT the plan, and NOT any test the generator happens to have. A change that satisfies the
/// objective must make the produced test pass; the contract exists only to decide, afterwards,
/// whether the produced test is the RIGHT kind of test.
/// </summary>
/// <param name="RelevantDeclarations">Definitions (type/member/enum declarations, whole bodies already extracted by the solution) that the test file MUST agree with for the project to compile. Shown to the model together with an instruction to re-read and adapt the example; null means "no declarations identified".</param>
/// <param name="PreviousAttemptWrongFailure">On a second dead-end (the previous attempt compiled but the test still failed), the FULL verbatim failure of that second attempt - to be pasted into the prompt. Unlike <see cref="PreviousAttemptFailure"/> this is NOT an extracted single line: an extracted line can be a stack frame rather than the failure, so the model re-runs the SAME wrong approach. The raw output is the only thing that points at a DIFFERENT one. Null when the previous attempt did not fail to ASSERT on a wrong value.</param>
/// <param name="NeighboursFailingToday">Tests declared beside this one that ARE failing and would not mention it - proof the failure is the project's, not the change's. Empty when there were none to check.</param>
/// <param name="ScenarioOnly">Do not append runnable test methods to the example file - GENERATE AN ADDITIONAL, SEPARATE scenario-test file. The contract's expected_files entry is the suffix-paired test for an implementation file the change deliberately did not create (a split that ships no machinery): appending there presents a non-runnable contract path as runnable. The GOVERNANCE/scope check on such a contract is different and unweakened - it still requires the declared test run whenever a CREATED implementation file has a matching test path.</param>
/// <param name="JudgedWrong">A second judge read the SPECIFIC test that seemed to fail - not its printed result - against whether the change actually satisfies what was asked. <c>Why</c> is its reasoning; <c>TriedChange</c> is what that feedback is worth to the repair attempt.</param>
/// <param name="WorkspaceRoot">Where source code exists to look at, so the generator can resolve the files it names against the project's actual layout instead of inventing directories.</param>
public sealed record ScenarioTestRequest(
    string Objective,
    DeclaredTestSuite Suite,
    string ExampleTestContent,
    IReadOnlyList<string> Evidence,
    ScenarioTest? PreviousAttempt = null,
    string? PreviousAttemptFailure = null,
    string? RelevantDeclarations = null,
    string? PreviousAttemptWrongFailure = null,
    IReadOnlyList<NeighbourFailure>? NeighboursFailingToday = null,
    bool ScenarioOnly = false,
    TestJudgedWrong? JudgedWrong = null,
    string? WorkspaceRoot = null,
    IReadOnlyList<string>? ProjectFiles = null);

/// <summary>
/// A second reader's verdict on a test that seemed to fail - separate from the test's own message, which
/// is just a framework's description of a value it printed.
/// </summary>
/// <param name="Why">What the test's body is actually asking for and what the change did or did not provide.</param>
/// <param name="TriedChange">What to try instead - or <c>null</c> when the body cannot be read reliably, in which case only the fact of the disagreement is said.</param>
public sealed record TestJudgedWrong(string Why, string? TriedChange);
