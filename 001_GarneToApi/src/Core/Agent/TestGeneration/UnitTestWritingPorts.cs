using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>Starts one named step, so the timeline says where the phase is.</summary>
public delegate IUnitTestStep UnitTestStepStarter(string kind, string summary);

/// <summary>One step in progress; finish it exactly once.</summary>
public interface IUnitTestStep
{
	/// <summary>Marks the step finished with an outcome and a one-line detail.</summary>
	void Finish(string outcome, string? detail);
}

/// <summary>Everything the unit-test writing flow reaches outside itself through.</summary>
public sealed record UnitTestWritingPorts(
	ILLMProvider Provider,
	UnitTestToolchain Toolchain,
	TestFirstGate Gate,
	PartyActionConfirmation? MayInstall,
	UnitTestStepStarter StartStep)
{
	/// <summary>Asks before running a command whose consequence is the project's own.</summary>
	public Func<string, string, CancellationToken, Task<bool>> MayRun { get; init; } = (_, _, _) => Task.FromResult(true);

	/// <summary>Asks before writing a file, as the tool's own confirmation would.</summary>
	public Func<string, string, string, string, CancellationToken, Task<bool>> MayWrite { get; init; } = (_, _, _, _, _) => Task.FromResult(true);
}

/// <summary>The project's own tools the flow runs: build and install commands, and its declared test suites through them.</summary>
public sealed class UnitTestToolchain(IBuildCommandRunner commands)
{
	public IBuildCommandRunner Commands { get; } = commands;

	public DeclaredTestSuiteRunner Suites { get; } = new(commands);
}

/// <summary>Asks the party before installing a package: the command and why it is needed.</summary>
public delegate Task<bool> PartyActionConfirmation(string command, string why, CancellationToken cancellationToken);
