namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>How the project runs unit tests, and the files needed to do so.</summary>
public enum TestEcosystem
{
	/// <summary>JavaScript or TypeScript, run by the project's own package manager.</summary>
	Node,

	/// <summary>C#, run by <c>dotnet test</c> from a test project.</summary>
	Dotnet,

	/// <summary>Python, run by pytest.</summary>
	Python,
}

/// <summary>A file the flow writes itself, as opposed to one the model authors.</summary>
/// <param name="Path">Workspace-relative.</param>
/// <param name="Content">Exactly what is written. A manifest edit carries its reason in <see cref="UnitTestDraft.Why"/>.</param>
public sealed record PlannedFile(string Path, string Content);

/// <summary>Everything needed to put unit tests in a project that has none.</summary>
/// <param name="Framework">Shown to the person, and used to pick the runner argument.</param>
/// <param name="Directory">Where the framework's files live. Empty for the workspace root.</param>
/// <param name="DevDependencies">Package name to version, installed with the project's own tools: npm, yarn, pnpm, dotnet, pip.</param>
/// <param name="TestScript">A <c>package.json</c> test script, for Node frameworks that have none.</param>
/// <param name="Files">Files that cannot be written any other way. Created or merged exactly as given.</param>
/// <param name="Why">Shown with each item on the approval screen. Never guessed by the flow.</param>
public sealed record TestFrameworkSetup(
	string Framework,
	string Directory,
	IReadOnlyDictionary<string, string> DevDependencies,
	string? TestScript,
	IReadOnlyList<PlannedFile> Files,
	TestEcosystem Ecosystem,
	string Why)
{
	/// <summary>
	/// Empty when there is nothing to install, no script to add and no file to write, so applying
	/// it would change nothing; the framework name and ecosystem do not count.
	/// </summary>
	public bool IsEmpty => DevDependencies.Count == 0 && string.IsNullOrWhiteSpace(TestScript) && Files.Count == 0;
}
