using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Dependencies;
using GarneTo.Api.Core.Agent.Recovery;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes the unit tests a party has decided on, then checks every one of them against the
/// code it exercises.
///
/// A test that has never failed has proven nothing, so no file is reported passed until the
/// suite that contains it has run and reported it passing. A test that fails is examined:
/// a wrong mock or bad fixture is the test's own fault and is corrected, anything else
/// is returned with its evidence in the result, exactly as a test-first request returns a
/// bug, because hiding it would make the suite meaningless. The corrected file is written
/// back, so the person reads what was run rather than what was first proposed.
///
/// Framework set-up is deterministic: one install through the project's own package
/// manager, and every manifest edit shown to the person before it is written.
/// </summary>
public sealed class UnitTestWritingFlow(IUnitTestAuthor author, ILogger<UnitTestWritingFlow> logger)
{
	// Two retries for a test that fails against correct code: a test written from the change
	// description can satisfy more than one reading of the code. More than that is a rewrite,
	// not a correction.
	private const int MaxRepairs = 2;

	// A repair that blames the code while still correcting the test's own failures earns one
	// more attempt each time it leaves fewer of those failures, up to this many in all.
	private const int MaxRepairsWhileProgressing = 4;
	private const int MaxContextFiles = 6;
	private const int MaxContextCharacters = 30000;

	// Installing an ecosystem is slower than running one check, not a step of it: a first
	// `npm install` can pull several hundred packages. Naming this budget per command documents
	// the number at its only consumer instead of buying it by loosening every other command too.
	private static readonly TimeSpan InstallBudget = TimeSpan.FromMinutes(10);

	// Terminal control sequences are removed from tool output before it is shown back or
	// handed to the repair.
	private static readonly Regex TerminalCodes =
		new(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled, TimeSpan.FromSeconds(1));

	/// <summary>
	/// What the flow has done so far in one run.
	/// </summary>
	private sealed class RunState
	{
		/// <summary>Whether an environment correction has been applied yet, once per run.</summary>
		public bool EnvironmentCorrected { get; set; }

		/// <summary>
		/// Every file the flow itself put on disk this run — manifests, config, the solution.
		/// Unlike a test's own file, these are not part of any unit's context, so a fixture that
		/// complains about them has to be shown them or it can repair nothing.
		/// </summary>
		public List<string> SetupFiles { get; } = [];

		/// <summary>Directories the install has already run in, so two suites sharing one do it once.</summary>
		public HashSet<string> Installed { get; } = new(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Writes each planned test in turn and checks it.
	/// </summary>
	/// <remarks>
	/// Set-up the plan carries is applied first, unless a suite in its languages already covers
	/// its directory; then every suite directory whose dependencies are missing is installed once.
	/// </remarks>
	public async Task<UnitTestWritingResult> RunAsync(
		string root,
		string request,
		UnitTestPlan plan,
		string? summary,
		UnitTestWritingPorts ports,
		CancellationToken cancellationToken)
	{
		RunState state = new();
		var suites = DeclaredTestSuiteDiscovery.Discover(root);
		string? framework = suites.FirstOrDefault()?.Framework;
		TestFrameworkSetup? setup = plan.Setup;

		// Plan set-up is skipped when a suite in the same languages already runs at or above its
		// directory.
		if (setup is not null && !AlreadyCovered(setup, suites))
		{
			// Checked before any approval is asked, so nothing is installed for a set-up that
			// could never take effect.
			if (!CanApply(root, setup))
				return Stopped(UnitTestWritingStop.NoFramework, summary, setup.Framework, state);

			(UnitTestWritingStop Stop, string? Problem)? stopped = await ApplySetupAsync(root, setup, summary ?? setup.Framework, "testSetup", ports, state, cancellationToken).ConfigureAwait(false);

			if (stopped is { } setupStop)
				return Stopped(setupStop.Stop, summary, setupStop.Problem ?? setup.Framework, state);

			// An existing suite's framework wins over the one set-up names.
			framework ??= setup.Framework;
			// Suites are discovered again, because set-up may have created the only one.
			suites = DeclaredTestSuiteDiscovery.Discover(root);
		}

		// With no suite, no test can be checked, so nothing is written.
		if (suites.Count == 0)
			return Stopped(UnitTestWritingStop.NoFramework, summary, plan.Setup?.Framework, state);

		// Each directory with a package.json but no node_modules is installed once; the first
		// failure stops the whole phase.
		foreach (string directory in NotInstalled(root, suites, state))
		{
			(UnitTestWritingStop Stop, string? Problem)? stopped = await InstallAsync(root, directory, InstallCommand(directory), framework ?? "dependencies", summary ?? framework ?? "dependencies", ports, state, cancellationToken).ConfigureAwait(false);

			if (stopped is { } installStop)
				return Stopped(installStop.Stop, summary, installStop.Problem ?? framework, state);
		}

		string? example = ReadExample(root, suites);
		List<UnitTestFileResult> tests = [];

		foreach (PlannedTest planned in plan.Tests)
		{
			cancellationToken.ThrowIfCancellationRequested();
			tests.Add(await WriteOneAsync(root, request, planned, SuiteFor(suites, planned), example, state, ports, cancellationToken).ConfigureAwait(false));
		}

		return new UnitTestWritingResult(UnitTestWritingStop.None, summary, null, framework, state.SetupFiles, tests);
	}

	private async Task<UnitTestFileResult> WriteOneAsync(
		string root,
		string request,
		PlannedTest planned,
		DeclaredTestSuite suite,
		string? example,
		RunState state,
		UnitTestWritingPorts ports,
		CancellationToken cancellationToken)
	{
		string covers = planned.Covers.FirstOrDefault() ?? planned.Path;
		List<UnitSource> context = [.. planned.Covers
			.SelectMany(cover => UnitTestWorkspace.UnitContext(root, cover, 40000))
			.Concat(ContextFiles(root, planned.Context))
			.DistinctBy(source => source.Path, StringComparer.OrdinalIgnoreCase)];
		string? target = UnitTestWorkspace.Full(root, planned.Path);
		bool existed = target is not null && File.Exists(target);

		// An existing file must be allowed as an extension and a new one as a creation; a path
		// outside the workspace resolves to null and is never written.
		if (target is null || (existed ? !UnitTestWorkspace.MayExtendTest(root, planned.Path) : !UnitTestWorkspace.MayCreateTest(root, planned.Path)))
		{
			logger.LogInformation("Planned test not writable here. path={Path} exists={Exists}", planned.Path, existed);

			return new UnitTestFileResult(planned.Path, covers, "notRun", null, string.Empty, null, false);
		}

		IUnitTestStep step = ports.StartStep("unitTest", planned.Path);
		// The original text is kept so a withdrawn test restores the file exactly, or deletes it
		// when it was new.
		string? current = existed ? await File.ReadAllTextAsync(target, cancellationToken).ConfigureAwait(false) : null;
		UnitTestDraft? draft = await author.WriteAsync(request, planned, context, current, suite, example, ports.Provider, cancellationToken).ConfigureAwait(false);
		// The plan's suspicions replace whatever the author returned, so the exposure step below
		// follows the plan.
		draft = draft is null ? null : draft with { Suspected = planned.Suspected };

		if (draft is null || !await ports.MayWrite(existed ? "edit_file" : "create_file", planned.Path, draft.Content, draft.Why, cancellationToken).ConfigureAwait(false))
		{
			step.Finish("skipped", null);

			return new UnitTestFileResult(planned.Path, covers, "notRun", null, draft?.Why ?? string.Empty, null, false);
		}

		draft = draft with { Path = planned.Path };
		Directory.CreateDirectory(Path.GetDirectoryName(target)!);
		await File.WriteAllTextAsync(target, draft.Content, cancellationToken).ConfigureAwait(false);

		bool withdrawn = false;
		List<string> questions = [];
		UnitTestRepair? bug = null;
		int attempts = MaxRepairs;
		int failures = int.MaxValue;
		bool exposed = false;

		for (int attempt = 0;; attempt++)
		{
			TestSuiteResult outcome = await ports.Toolchain.Suites.RunAsync(suite, root, cancellationToken, planned.Path).ConfigureAwait(false);

			if (outcome.Outcome is TestSuiteOutcome.Passed)
			{
				// A test that passes while the author suspected more behaviour is given one chance
				// to expose it; the rewritten test is run again before anything is reported.
				if (draft.Suspected.Count > 0 && !exposed)
				{
					exposed = true;
					UnitTestDraft? stillSoft = await author.ExposeAsync(draft, context, suite, ports.Provider, cancellationToken).ConfigureAwait(false);

					// If the exposing rewrite is declined or refused, the test that already passed
					// is reported as it stands.
					if (stillSoft is not null && await ports.MayWrite("edit_file", draft.Path, stillSoft.Content, stillSoft.Why, cancellationToken).ConfigureAwait(false))
					{
						await File.WriteAllTextAsync(target, stillSoft.Content, cancellationToken).ConfigureAwait(false);
						draft = stillSoft;

						continue;
					}
				}

				string? evidence = withdrawn ? "corrected" : null;
				step.Finish("passed", evidence);

				return new UnitTestFileResult(planned.Path, covers, "passed", evidence, draft.Why, null, true) { Questions = questions };
			}

			if (outcome.Outcome == TestSuiteOutcome.DidNotRun)
			{
				step.Finish("skipped", LastLines(outcome.Output));

				// Proven is true although nothing ran, unlike the notRun results before the file
				// was written.
				return new UnitTestFileResult(planned.Path, covers, "notRun", LastLines(outcome.Output), draft.Why, null, true) { Questions = questions };
			}

			// Past the attempt budget no repair is asked for, so a null analysis falls through to
			// the compile check or the failed report below.
			UnitTestRepair? analysis = attempt < attempts
				? await author.RepairAsync(draft, Readable(outcome.Output), context, SetupFiles(root, suite, state), suite, ports.Provider, cancellationToken).ConfigureAwait(false)
				: null;

			// The judge blamed the code yet named failures of the test's own without returning a
			// file, so it is asked once more for the whole file; if that second call returns
			// nothing, the first reading stands.
			if (analysis?.Side == UnitTestFaultSide.Code && analysis.Content is null && analysis.TestSideFailures is { Count: > 0 } withheld)
			{
				UnitTestRepair named = analysis;

				analysis = await author.RepairAsync(
					draft,
					Readable(outcome.Output) + "\n\nYou judged these failures to be the test's own mistakes but returned no corrected file: " + string.Join("; ", named.TestSideFailures) + ". Return the whole file in \"content\" with them corrected and the bug's test unchanged.",
					context,
					SetupFiles(root, suite, state),
					suite,
					ports.Provider,
					cancellationToken).ConfigureAwait(false) ?? named;
			}

			questions.AddRange((analysis?.Contradictions ?? [])
				.Where(question => !questions.Contains(question, StringComparer.Ordinal)));

			// An environment correction is applied at most once per run across all tests, so a
			// second environment failure on any file is treated like any other failure.
			if (analysis?.Side == UnitTestFaultSide.Environment && analysis.Environment is { } correction && !state.EnvironmentCorrected)
			{
				state.EnvironmentCorrected = true;

				(UnitTestWritingStop Stop, string? Problem)? stopped = await ApplySetupAsync(root, correction with { Directory = suite.WorkingDirectory, Ecosystem = EcosystemOf(suite) }, analysis.Why, "testEnvironment", ports, state, cancellationToken).ConfigureAwait(false);

				// If the correction was refused or its install failed, the code falls through and
				// reports the failure as it stands rather than retrying.
				if (stopped is null)
				{
					if (!string.IsNullOrWhiteSpace(analysis.Content))
					{
						if (await RewriteAsync(target, draft, analysis, ports, cancellationToken).ConfigureAwait(false) is { } applied)
							draft = applied;
					}

					withdrawn = true;

					continue;
				}
			}
			else if (analysis?.Side is UnitTestFaultSide.Code or UnitTestFaultSide.Test && analysis.Content is not null
				&& await RewriteAsync(target, draft, analysis, ports, cancellationToken).ConfigureAwait(false) is { } corrected)
			{
				// A corrected test that still names a bug in the code keeps that bug as the reading
				// reported if the retry fails as well.
				bug = analysis.Side == UnitTestFaultSide.Code ? analysis : bug;

				// One extra attempt is earned only when a code-blamed repair leaves strictly fewer
				// test-side failures than the last code-blamed repair; the first such repair only
				// sets the baseline, because failures starts at int.MaxValue. The total never
				// passes MaxRepairsWhileProgressing, so with 2 and 4 the test is run at most five
				// times.
				if (analysis.Side == UnitTestFaultSide.Code && analysis.TestSideFailures.Count < failures && failures != int.MaxValue && attempts < MaxRepairsWhileProgressing)
					attempts++;

				// Only a repair that blames the code resets the count of the test's own failures;
				// a test-side repair leaves the baseline as it was.
				failures = analysis.Side == UnitTestFaultSide.Code ? analysis.TestSideFailures.Count : failures;
				draft = corrected;
				withdrawn = true;

				continue;
			}

			// A test that does not compile and could not be repaired is withdrawn, so a broken
			// file is never left in the project; a test that compiled but failed is kept for the
			// person to read.
			if (outcome.Outcome == TestSuiteOutcome.DidNotCompile)
			{
				await WithdrawAsync(target, current, cancellationToken).ConfigureAwait(false);
				step.Finish("skipped", LastLines(outcome.Output));

				return new UnitTestFileResult(planned.Path, covers, "notRun", LastLines(outcome.Output), draft.Why, null, false) { Questions = questions };
			}

			UnitTestRepair? finding = analysis?.Side == UnitTestFaultSide.Code ? analysis : null;
			finding ??= bug;
			string? failure = finding?.Why;
			step.Finish("failed", failure ?? LastLines(outcome.Output));

			return new UnitTestFileResult(planned.Path, covers, "failed", LastLines(outcome.Output), draft.Why, failure, true) { Bug = finding, Content = draft.Content, Failure = Readable(outcome.Output), Suite = suite, Questions = questions };
		}
	}

	// Where a set-up file goes: a solution is never written here, and a file outside the
	// framework's directory is placed inside it unless it already exists where it was asked for.
	internal static string? SetupFilePath(string root, string directory, string path)
	{
		// A solution file is never written from a set-up; a test project joins the solution
		// through dotnet sln instead.
		if (Path.GetExtension(path) is ".sln" or ".slnx")
			return null;

		// For example, with directory "tests" a new "jest.config.js" goes to
		// "tests/jest.config.js", while an existing root file of that name keeps its path.
		if (!string.IsNullOrEmpty(directory) && !path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase))
		{
			string? full = UnitTestWorkspace.Full(root, path);

			if (full is null || !File.Exists(full))
				return directory + "/" + path;
		}

		return path;
	}

	// Puts the file back as it was before the test was written, or removes it if it is new.
	internal static async Task WithdrawAsync(string full, string? existing, CancellationToken cancellationToken)
	{
		if (existing is null)
		{
			File.Delete(full);

			return;
		}

		await File.WriteAllTextAsync(full, existing, cancellationToken).ConfigureAwait(false);
	}

	// The set-up files the repair is shown: the test configuration and manifest in the suite's
	// home, and every file the flow itself wrote this run.
	private static IReadOnlyList<UnitSource> SetupFiles(string root, DeclaredTestSuite suite, RunState state)
	{
		// An empty home means the workspace root; a home that resolves outside it falls back to
		// the root as well.
		string directory = string.IsNullOrEmpty(suite.Home) ? root : UnitTestWorkspace.Full(root, suite.Home) ?? root;
		IEnumerable<string> existing = !Directory.Exists(directory)
			? []
			: Directory.EnumerateFiles(directory)
				.Select(full => Path.GetRelativePath(root, full).Replace('\\', '/'))
				.Where(path => UnitTestWorkspace.IsTestConfiguration(root, path) || Path.GetFileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase));

		return [.. existing.Concat(state.SetupFiles).Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(path => (Path: path, Full: UnitTestWorkspace.Full(root, path)))
			.Where(file => file.Full is not null && File.Exists(file.Full))
			.Select(file => new UnitSource(file.Path, File.ReadAllText(file.Full!)))];
	}

	private static async Task<UnitTestDraft?> RewriteAsync(string full, UnitTestDraft draft, UnitTestRepair repair, UnitTestWritingPorts ports, CancellationToken cancellationToken)
	{
		if (!await ports.MayWrite("edit_file", draft.Path, repair.Content!, repair.Why, cancellationToken).ConfigureAwait(false))
			return null;

		await File.WriteAllTextAsync(full, repair.Content!, cancellationToken).ConfigureAwait(false);

		return draft with { Content = repair.Content! };
	}

	// Returns the reason the sequence stopped, where it stopped: kind and problem are the same
	// pair <see cref="InstallAsync"/> returns, so a caller that has a dependency install behind
	// set-up stops with one message rather than two.
	private async Task<(UnitTestWritingStop Stop, string? Problem)?> ApplySetupAsync(string root, TestFrameworkSetup setup, string why, string stepKind, UnitTestWritingPorts ports, RunState state, CancellationToken cancellationToken)
	{
		string? manifestPath = setup.Ecosystem == TestEcosystem.Node ? ManifestFor(root, setup.Directory) : null;

		// A Node set-up needs an existing package.json to edit; without one it stops as having no
		// framework.
		if (setup.Ecosystem == TestEcosystem.Node && manifestPath is null)
			return (UnitTestWritingStop.NoFramework, setup.Framework);

		IUnitTestStep step = ports.StartStep(stepKind, setup.Framework);

		if (manifestPath is not null && (setup.DevDependencies.Count > 0 || !string.IsNullOrWhiteSpace(setup.TestScript)))
		{
			string manifestRelative = Path.GetRelativePath(root, manifestPath).Replace('\\', '/');
			string updated;

			try
			{
				updated = PackageJsonSetup.Apply(await File.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(false), setup.DevDependencies, setup.TestScript);
			}
			catch (Exception error) when (error is JsonException or InvalidOperationException)
			{
				step.Finish("failed", error.Message);

				return (UnitTestWritingStop.NoFramework, setup.Framework);
			}

			if (!await ports.MayWrite("edit_file", manifestRelative, updated, why, cancellationToken).ConfigureAwait(false))
			{
				step.Finish("skipped", null);

				return (UnitTestWritingStop.SetupRefused, setup.Framework);
			}

			await File.WriteAllTextAsync(manifestPath, updated, cancellationToken).ConfigureAwait(false);
			Remember(state, manifestRelative);
		}

		List<(string Path, bool Created)> projects = [];

		foreach (PlannedFile file in setup.Files)
		{
			string? relative = SetupFilePath(root, setup.Directory, file.Path);
			string? full = relative is null ? null : UnitTestWorkspace.Full(root, relative);

			// An existing file is overwritten only when it is test configuration, so set-up cannot
			// replace project code.
			if (full is null || relative is null || !UnitTestWorkspace.IsWorkspacePath(relative)
				|| (File.Exists(full) && !UnitTestWorkspace.IsTestConfiguration(root, relative)))
				continue;

			// A refused file is skipped while the rest are still offered, unlike a refused
			// manifest, which stops set-up.
			if (!await ports.MayWrite(File.Exists(full) ? "edit_file" : "create_file", relative, file.Content, why, cancellationToken).ConfigureAwait(false))
				continue;

			bool created = !File.Exists(full);
			Directory.CreateDirectory(Path.GetDirectoryName(full)!);
			await File.WriteAllTextAsync(full, file.Content, cancellationToken).ConfigureAwait(false);
			Remember(state, relative);

			if (relative.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
				projects.Add((relative, created));
		}

		step.Finish("done", null);

		switch (setup.Ecosystem)
		{
			case TestEcosystem.Node when setup.DevDependencies.Count > 0:
			{
				// manifestPath is non-null here, because a Node set-up without a manifest returned
				// earlier.
				string directory = Path.GetDirectoryName(manifestPath!)!;

				return await InstallAsync(root, directory, InstallCommand(directory), setup.Framework, why, ports, state, cancellationToken).ConfigureAwait(false);
			}

			case TestEcosystem.Python when setup.DevDependencies.Count > 0:
			{
				string target = setup.Directory.Length > 0 ? UnitTestWorkspace.Full(root, setup.Directory) ?? root : root;
				Directory.CreateDirectory(target);

				return await InstallAsync(root, target, ("python", $"-m pip install {PipRequirements(setup.DevDependencies)}"), setup.Framework, why, ports, state, cancellationToken).ConfigureAwait(false);
			}

			// Each created or rewritten project is restored from the root; only a newly created
			// one is added to the solution.
			case TestEcosystem.Dotnet:
				foreach ((string project, bool created) in projects)
				{
					(UnitTestWritingStop Stop, string? Problem)? stopped = await InstallAsync(
						root,
						root,
						("dotnet", $"restore \"{project}\""),
						setup.Framework,
						why,
						ports,
						state,
						cancellationToken).ConfigureAwait(false);

					if (stopped is not null)
						return stopped;

					if (created && await AddToSolutionAsync(root, project, why, ports, cancellationToken).ConfigureAwait(false) is { } solution)
						Remember(state, solution);
				}

				break;
		}

		return null;
	}

	// Whether a suite in the setup's languages already runs where the setup would put its files.
	private static bool AlreadyCovered(TestFrameworkSetup setup, IReadOnlyList<DeclaredTestSuite> suites)
	{
		string[] languages = setup.Ecosystem switch
		{
			TestEcosystem.Dotnet => ["csharp"],
			TestEcosystem.Python => ["python"],
			_ => ["typescript", "javascript"],
		};

		return suites.Any(suite => languages.Contains(suite.Language, StringComparer.OrdinalIgnoreCase)
			&& (suite.WorkingDirectory.Length == 0
				|| string.Equals(suite.WorkingDirectory, setup.Directory, StringComparison.OrdinalIgnoreCase)
				|| setup.Directory.StartsWith(suite.WorkingDirectory.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
	}

	// Whether this setup is something the set-up below is able to act on, asked before any
	// approval: running an install whose setup could not have been applied is worse than
	// refusing up front.
	private static bool CanApply(string root, TestFrameworkSetup setup)
		=> setup.Ecosystem switch
		{
			TestEcosystem.Dotnet => setup.Files.Any(file => file.Path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)),
			TestEcosystem.Python => setup.DevDependencies.Count > 0,
			_ => setup.DevDependencies.Count > 0 && ManifestFor(root, setup.Directory) is not null,
		};

	private static string PipRequirements(IReadOnlyDictionary<string, string> packages)
		=> string.Join(' ', packages.Select(package =>
		{
			// A version already written as pip writes one is kept and a bare version is pinned;
			// anything else — empty, `latest`, `*` or a word pip would not read — installs the
			// latest release.
			string spec = package.Value.Trim();
			// For example, "1.2" becomes "pkg==1.2", ">=7" is kept as "pkg>=7", and "latest"
			// becomes a bare "pkg".
			string pinned = spec.Length == 0 || spec is "latest" or "*"
				? string.Empty
				: "=<>!~".Contains(spec[0]) ? spec
				: char.IsDigit(spec[0]) ? "==" + spec
				: string.Empty;

			return $"\"{package.Key}{pinned}\"";
		}));

	// A test project created beside a single workspace-root solution does not join it on its
	// own, so it is added here; the solution's name is returned so it is remembered as set-up.
	private static async Task<string?> AddToSolutionAsync(string root, string project, string why, UnitTestWritingPorts ports, CancellationToken cancellationToken)
	{
		List<string> solutions = Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
			.Where(path => Path.GetExtension(path) is ".sln" or ".slnx")
			.ToList();

		// With no root solution or more than one, the target is ambiguous, so the project is left
		// unlisted.
		if (solutions.Count != 1)
			return null;

		string arguments = $"sln \"{Path.GetFileName(solutions[0])}\" add \"{project}\"";

		if (!await ports.MayRun("dotnet " + arguments, why, cancellationToken).ConfigureAwait(false))
			return null;

		IUnitTestStep step = ports.StartStep("testSetup", "dotnet " + arguments);
		BuildCommandOutcome result = await ports.Toolchain.Commands.RunAsync(
			new BuildCheck("Add the test project to the solution", "dotnet", arguments, string.Empty, false, false, ScaffoldCheckComponent.Project),
			root,
			cancellationToken).ConfigureAwait(false);

		step.Finish(result.Executed && result.ExitCode == 0 ? "done" : "failed", result.Executed && result.ExitCode == 0 ? null : LastLines(string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr));

		return result.Executed && result.ExitCode == 0 ? Path.GetFileName(solutions[0]) : null;
	}

	private static IEnumerable<string> NotInstalled(string root, IReadOnlyList<DeclaredTestSuite> suites, RunState state)
		=> suites.Select(suite => string.IsNullOrEmpty(suite.WorkingDirectory) || suite.WorkingDirectory == "." ? root : UnitTestWorkspace.Full(root, suite.WorkingDirectory))
			.OfType<string>().Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(directory => File.Exists(Path.Combine(directory, "package.json"))
				&& !Directory.Exists(Path.Combine(directory, "node_modules"))
				&& !state.Installed.Contains(directory))
			.ToList();

	// Returns whether installation finished, and the detail when it did not: a registry that
	// refuses or the wrong network state is nothing a repeat of the same command would change,
	// so the flow stops with one message instead of failing the same way once per suite.
	private static async Task<(UnitTestWritingStop Stop, string? Problem)?> InstallAsync(string root, string directory, (string Tool, string Argument) command, string label, string why, UnitTestWritingPorts ports, RunState state, CancellationToken cancellationToken)
	{
		(string tool, string arguments) = command;

		if (!await ports.MayRun($"{tool} {arguments}", why, cancellationToken).ConfigureAwait(false))
			return (UnitTestWritingStop.SetupRefused, label);

		IUnitTestStep install = ports.StartStep("dependencyInstall", $"{tool} {arguments}");
		string relative = Path.GetRelativePath(root, directory).Replace('\\', '/');
		BuildCommandOutcome result = await ports.Toolchain.Commands.RunAsync(
			new BuildCheck($"Install {label}", tool, arguments, relative == "." ? string.Empty : relative, false, true, ScaffoldCheckComponent.Project, InstallBudget),
			root,
			cancellationToken).ConfigureAwait(false);

		// A command that was skipped, timed out or exited non-zero counts as failed; the skip
		// reason wins over the output.
		if (!result.Executed || result.TimedOut || result.ExitCode != 0)
		{
			string problem = result.SkipReason ?? LastLines(string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr);
			install.Finish("failed", problem);

			return (UnitTestWritingStop.InstallFailed, problem);
		}

		install.Finish("done", null);
		// Recorded only on success, so a later suite in the same directory does not install again.
		state.Installed.Add(Path.GetFullPath(directory));

		return null;
	}

	private static void Remember(RunState state, string relative)
	{
		if (!state.SetupFiles.Contains(relative, StringComparer.OrdinalIgnoreCase))
			state.SetupFiles.Add(relative);
	}

	private static string? ManifestFor(string root, string directory)
		=> UnitTestWorkspace.Full(root, string.IsNullOrEmpty(directory) ? "package.json" : $"{directory}/package.json") is { } path && File.Exists(path) ? path : null;

	// The suite a test belongs to: the suite whose language covers the test's own file
	// extension and whose home contains it most specifically.
	private static DeclaredTestSuite SuiteFor(IReadOnlyList<DeclaredTestSuite> suites, PlannedTest test)
	{
		IReadOnlyList<string> languages = TestFirstGate.LanguagesOf(test.Path);
		List<DeclaredTestSuite> matching = [.. suites.Where(suite => languages.Contains(suite.Language, StringComparer.OrdinalIgnoreCase))];
		// When no suite is in the test's language, any suite is tried rather than none.
		List<DeclaredTestSuite> candidates = matching.Count > 0 ? matching : [.. suites];

		// The deepest matching home wins; with none containing the path, the first candidate is
		// used, so every test gets some suite.
		return candidates
			.Where(suite => suite.Home.Length == 0 || test.Path.StartsWith(suite.Home.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(suite => suite.Home.Length)
			.FirstOrDefault() ?? candidates[0];
	}

	private static TestEcosystem EcosystemOf(DeclaredTestSuite suite)
		=> suite.Language.ToLowerInvariant() switch { "csharp" => TestEcosystem.Dotnet, "python" => TestEcosystem.Python, _ => TestEcosystem.Node };

	private static IEnumerable<UnitSource> ContextFiles(string root, IReadOnlyList<string> paths)
	{
		int total = 0;

		// At most six files are read, and reading stops at the first file that would pass 30000
		// characters in total, even if later ones are smaller.
		foreach (string path in paths.Take(MaxContextFiles))
		{
			if (!UnitTestWorkspace.IsWorkspacePath(path))
				continue;

			string? full = UnitTestWorkspace.Full(root, path);

			if (full is null || !File.Exists(full))
				continue;

			string content = File.ReadAllText(full);

			if (total + content.Length > MaxContextCharacters)
				break;

			total += content.Length;
			yield return new UnitSource(UnitTestWorkspace.Normalise(path), content);
		}
	}

	// The project's own lockfile decides the tool, so an install writes the file the project
	// already builds against instead of minting a second one in a different format.
	private static (string Tool, string Arguments) InstallCommand(string directory)
		=> PackageManagerDetector.Detect(directory) switch
		{
			PackageManager.Yarn => ("yarn", "install --production=false"),

			// Dev dependencies are installed even where the environment asks for production only.
			PackageManager.Pnpm => ("pnpm", "install --prod=false"),

			// Dev dependencies are installed, without the audit and funding notices.
			_ => ("npm", "install --include=dev --no-audit --no-fund"),
		};

	// The project's own existing test, shown to the author as a pattern to imitate: how it is
	// written here, not how one is written in general.
	private static string? ReadExample(string root, IReadOnlyList<DeclaredTestSuite> suites)
	{
		string? relative = suites.Select(s => s.ExampleTestPath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
		string? full = relative is null ? null : UnitTestWorkspace.Full(root, relative);

		return full is not null && File.Exists(full) ? File.ReadAllText(full) : null;
	}

	// The end of a blob of output is where the failure is, so a failure is shown from there
	// rather than from its first line.
	private static string LastLines(string text, int max = 600)
	{
		string spoken = Readable(text);

		// For example, 1000 characters become an ellipsis and the last 600.
		return spoken.Length <= max ? spoken : "…" + spoken[^max..];
	}

	internal static string Readable(string? text)
	{
		string stripped = TerminalCodes.Replace(text ?? string.Empty, string.Empty);

		string joined = string.Join('\n',
			stripped.Replace("\r\n", "\n").Split('\n')
				.Where(line => !line.TrimStart().StartsWith("at ", StringComparison.Ordinal))
				.Select(line => line.TrimEnd()));

		return joined.Trim();
	}

	private static UnitTestWritingResult Stopped(UnitTestWritingStop stop, string? summary, string? problem, RunState state)
		=> new(stop, summary, problem, null, state.SetupFiles, []);
}
