namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// What the check told us, reduced to what the rest of the party needs to know.
/// </summary>
public enum UnitTestFaultSide
{
	/// <summary>The change under test is at fault; the test is sound.</summary>
	Code,

	/// <summary>The test is at fault: a mock, a fixture, an assumption about the code.</summary>
	Test,

	/// <summary>Not a fault at all: the runner could not run this suite at all.</summary>
	Environment,
}
