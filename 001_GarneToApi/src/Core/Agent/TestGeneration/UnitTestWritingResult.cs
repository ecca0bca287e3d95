namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>Where the flow stopped, if it did not write every test it was given.</summary>
public enum UnitTestWritingStop
{
	/// <summary>Every planned test was written.</summary>
	None,

	/// <summary>The project has no test framework and the party chose not to add one.</summary>
	NoFramework,

	/// <summary>A dependency could not be installed; see <see cref="UnitTestWritingResult.Problem"/>.</summary>
	InstallFailed,

	/// <summary>The person or a policy refused to install what the check needs.</summary>
	SetupRefused,
}

/// <summary>What one suite reported about one planned test.</summary>
public sealed record UnitTestFileResult(
	string Path,
	string Covers,
	string Outcome,
	string? Evidence,
	string Why,
	string? Reason,
	bool Proven)
{
	/// <summary>The assertions the test makes, as the author wrote them.</summary>
	public IReadOnlyList<string> Criteria { get; init; } = [];

	/// <summary>
	/// The author's phrase for behaviour it judged worth testing that the plan did not call
	/// for: severable follow-ups shown as options, never written. Empty when nothing arose.
	/// </summary>
	public IReadOnlyList<string> Suspected { get; init; } = [];

	/// <summary>
	/// The judge's reading of the failure when it blamed the code. Only set when
	/// <see cref="Outcome"/> is <c>failed</c>; <c>null</c> on every other file.
	/// </summary>
	public UnitTestRepair? Bug { get; init; }

	/// <summary>
	/// Who is at fault, given to the retry so the code is not edited to accommodate a wrong
	/// test. <c>null</c> when the suite did not run and the reading is only a prediction.
	/// </summary>
	public UnitTestFaultSide? Side { get; init; }

	/// <summary>The test as it now stands. <c>null</c> when the author declined to write it.</summary>
	public string? Content { get; init; }

	/// <summary>The verbatim failure output. Only present when <see cref="Outcome"/> is <c>failed</c>.</summary>
	public string? Failure { get; init; }

	/// <summary>The suite that produced this result, so overlapping suites are not graded twice.</summary>
	public DeclaredTestSuite? Suite { get; init; }

	/// <summary>Every question blocking the author spent on this file.</summary>
	public IReadOnlyList<string> Questions { get; init; } = [];
}

/// <summary>The outcome of the unit-test writing phase for one request.</summary>
public sealed record UnitTestWritingResult(
	UnitTestWritingStop Stop,
	string? Summary,
	string? Problem,
	string? Framework,
	IReadOnlyList<string> SetupFiles,
	IReadOnlyList<UnitTestFileResult> Files);
