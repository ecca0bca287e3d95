using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery
{
    public sealed record ScaffoldRepairReport(
        ScaffoldVerificationReport Verification,
        int RepairAttempts,
        IReadOnlyList<string> RepairedFiles,
        IReadOnlyList<ScaffoldChangedFile>? RepairImpact = null)
    {
        public string Summarize()
        {
            var summary = Verification.Summarize();

            // With no repair attempts, the verification summary is returned unchanged.
            if (RepairAttempts == 0)
            {
                return summary;
            }

            var fixes = RepairAttempts == 1 ? "1 automatic fix" : $"{RepairAttempts} automatic fixes";
            var impact = DescribeImpact();
            var suffix = string.IsNullOrEmpty(impact) ? fixes : $"{fixes} ({impact})";

            // The wording depends on the final verification, not on whether the repairs themselves
            // succeeded.
            return Verification.AnyFailed
                ? $"I applied {suffix} but the build still fails:\n{summary}"
                : $"The first build failed, so I applied {suffix} and re-verified:\n{summary}";
        }

        private string DescribeImpact()
        {
            if (RepairImpact is { Count: > 0 })
            {
                // Ascending net delta puts the files that shrank the most first. For example, -40,
                // +2 and +15 are listed in that order, and only three are shown.
                var parts = RepairImpact
                    .OrderBy(file => file.LinesAdded - file.LinesRemoved)
                    .Take(3)
                    .Select(file =>
                    {
                        var delta = file.LinesAdded - file.LinesRemoved;
                        var index = file.Path.LastIndexOf('/');
                        var name = index < 0 ? file.Path : file.Path[(index + 1)..];
                        // A zero net change shows only the file name, with no line count.
                        return delta < 0 ? $"{name} -{-delta} lines" : delta > 0 ? $"{name} +{delta} lines" : name;
                    });
                var more = RepairImpact.Count > 3 ? $", +{RepairImpact.Count - 3} more" : string.Empty;

                return string.Join(", ", parts) + more;
            }

            // Without impact data, the first three repaired paths are listed in full, with no
            // count of the rest.
            return RepairedFiles.Count > 0 ? string.Join(", ", RepairedFiles.Take(3)) : string.Empty;
        }
    }

    /// <summary>
    /// Runs the concrete commands under a scaffold: restore + build for whatever .NET
    /// host projects the agent touched, npm ci + build for every JS app. The output is
    /// a fact set, not an opinion, so the repair loop and the final summary hard-code
    /// nothing about any one technology.
    ///
    /// A second attempt at the same question may be answered from
    /// <see cref="TaskBuildReuseCache"/> instead of paying for it again.
    /// </summary>
    public sealed class ScaffoldBuildVerifier
    {
        private readonly IBuildCommandRunner _runner;

        private readonly Microsoft.Extensions.Logging.ILogger<ScaffoldBuildVerifier>? _logger;
        private readonly bool _reuseBuilds;

        public ScaffoldBuildVerifier(IBuildCommandRunner runner, Microsoft.Extensions.Logging.ILogger<ScaffoldBuildVerifier>? logger = null, bool reuseBuilds = true)
        {
            _runner = runner;
            _logger = logger;
            _reuseBuilds = reuseBuilds;
        }

        /// <summary>
        /// The directory lockfile churn is measured in. The guard protects the project
        /// lockfile a `restore`/`ci` rewrites, so it pairs each install command with the
        /// directory that command actually ran in.
        /// </summary>
        private static string ResolveCheckDirectory(string workspaceRoot, BuildCheck check)
        {
            var root = Path.GetFullPath(workspaceRoot);

            // A blank working directory means the check ran at the workspace root.
            if (string.IsNullOrWhiteSpace(check.RelativeWorkingDirectory))
            {
                return root;
            }

            // Planner paths use '/'. They are converted so Combine works on Windows too, and
            // GetFullPath resolves any "..".
            return Path.GetFullPath(Path.Combine(root, check.RelativeWorkingDirectory.Replace('/', Path.DirectorySeparatorChar)));
        }

        public async Task<ScaffoldVerificationReport> VerifyAsync(
            string workspaceRoot,
            IEnumerable<string> changedFiles,
            CancellationToken cancellationToken = default,
            Func<BuildCheck, BuildCommandOutcome, Task>? onCheckCompleted = null,
            Func<BuildCheck, Task>? onCheckStarting = null,
            ScaffoldVerificationStage? stage = null)
        {
            // A pinned stage plans only that stage. Otherwise the planner picks checks from the
            // changed files.
            var checks = stage is { } pinned
                ? ScaffoldBuildPlanner.PlanFor(pinned, workspaceRoot, changedFiles)
                : ScaffoldBuildPlanner.Plan(workspaceRoot, changedFiles);

            if (checks.Count == 0)
            {
                // With nothing to run, the report is explicitly unverified rather than an empty
                // pass.
                return new ScaffoldVerificationReport(Array.Empty<ScaffoldCheckResult>(), verified: false);
            }

            var results = await RunChecksAsync(
                workspaceRoot,
                checks,
                cancellationToken,
                onCheckCompleted,
                onCheckStarting).ConfigureAwait(false);

            return new ScaffoldVerificationReport(results, verified: true);
        }

        /// <summary>
        /// Runs planner-produced checks without replanning. Unrelated groups proceed in
        /// parallel; checks sharing an executable still run in planner order.
        /// </summary>
        public async Task<IReadOnlyList<ScaffoldCheckResult>> RunChecksAsync(
            string workspaceRoot,
            IReadOnlyList<BuildCheck> checks,
            CancellationToken cancellationToken = default,
            Func<BuildCheck, BuildCommandOutcome, Task>? onCheckCompleted = null,
            Func<BuildCheck, Task>? onCheckStarting = null)
        {
            // Checks that share an executable, compared case-insensitively, form one group and run
            // one after another. Only different executables run side by side.
            var groups = checks.GroupBy(check => check.FileName, StringComparer.OrdinalIgnoreCase).ToArray();
            if (groups.Length > 1)
            {
                // Each group writes only its own slot, so the parallel tasks never share a list.
                // The slot index keeps the groups' original order.
                var ordered = new List<ScaffoldCheckResult>[groups.Length];
                await Task.WhenAll(groups.Select(async (group, index) =>
                    ordered[index] = await RunCheckGroupAsync(
                        workspaceRoot,
                        group.ToArray(),
                        cancellationToken,
                        onCheckCompleted,
                        onCheckStarting).ConfigureAwait(false))).ConfigureAwait(false);

                var byLabel = ordered
                    .SelectMany(group => group)
                    .ToDictionary(result => result.Label, StringComparer.Ordinal);

                // Results are put back into planner order by label, so labels must be unique
                // across the checks: a repeated label makes ToDictionary throw. A check with no
                // result is dropped rather than reported. That happens when its group stopped
                // early after a blocking failure.
                return checks
                    .Select(check => byLabel.TryGetValue(check.Label, out var result) ? result : null!)
                    .Where(result => result is not null)
                    .ToArray();
            }

            return await RunCheckGroupAsync(
                workspaceRoot,
                checks,
                cancellationToken,
                onCheckCompleted,
                onCheckStarting).ConfigureAwait(false);
        }

        private async Task<List<ScaffoldCheckResult>> RunCheckGroupAsync(
            string workspaceRoot,
            IReadOnlyList<BuildCheck> checks,
            CancellationToken cancellationToken,
            Func<BuildCheck, BuildCommandOutcome, Task>? onCheckCompleted,
            Func<BuildCheck, Task>? onCheckStarting = null)
        {
            var results = new List<ScaffoldCheckResult>(checks.Count);

            foreach (var check in checks)
            {
                // Cancellation is checked between checks. A check already running relies on the
                // runner honouring the token.
                cancellationToken.ThrowIfCancellationRequested();

                // The outcome says whether the answer was reused. That is what gates
                // the progress callback, keeping reused checks from being reported twice.
                var outcome = await TaskBuildReuseCache.ExecuteAsync(
                    check,
                    workspaceRoot,
                    async () =>
                    {
                        if (onCheckStarting is not null)
                        {
                            await onCheckStarting(check).ConfigureAwait(false);
                        }

                        // The snapshot must be taken before the install runs. Only checks that
                        // install dependencies take one, because only they rewrite a lockfile.
                        var lockfileSnapshot = check.InstallsDependencies
                            ? LockfileChurnGuard.Capture(ResolveCheckDirectory(workspaceRoot, check))
                            : null;

                        var ran = await _runner.RunAsync(check, workspaceRoot, cancellationToken).ConfigureAwait(false);

                        // Any lockfile rewrite is reverted only after the command has finished,
                        // whatever its exit code.
                        if (lockfileSnapshot is not null && LockfileChurnGuard.RevertIncidentalChurn(lockfileSnapshot))
                        {
                            _logger?.LogInformation(
                                "Restored {Lockfile}: the install rewrote it without any dependency change.",
                                lockfileSnapshot.LockPath);
                        }

                        return ran;
                    },
                    cancellationToken,
                    allowBuildReuse: _reuseBuilds).ConfigureAwait(false);

                // Progress is reported only for checks that actually ran now. Reused answers were
                // already reported by their earlier execution, and skips are not reported as
                // completions.
                if (onCheckCompleted is not null && outcome.Executed && !outcome.Reused)
                {
                    await onCheckCompleted(check, outcome).ConfigureAwait(false);
                }

                if (!outcome.Executed)
                {
                    // A skip says nothing about the code, so it never enters the repair
                    // context and the ok/failed counts stay untouched.
                    results.Add(new ScaffoldCheckResult(
                        check.Label,
                        ScaffoldCheckStatus.Skipped,
                        outcome.SkipReason,
                        Array.Empty<string>()));
                    continue;
                }

                // Success is decided by exit code alone. A timed-out run counts as failed only
                // when its exit code is non-zero.
                var succeeded = outcome.ExitCode == 0;

                var errors = succeeded
                    ? Array.Empty<string>()
                    : ExtractErrorLines(outcome.Stdout, outcome.Stderr);

                // DiagnosticOutputComplete mirrors the 80000-character cap in
                // BuildDiagnosticOutput and counts one separator newline. For example, 50000
                // stdout plus 30000 stderr gives 80001, which marks the transcript as not
                // complete.
                results.Add(new ScaffoldCheckResult(
                    check.Label,
                    succeeded ? ScaffoldCheckStatus.Passed : ScaffoldCheckStatus.Failed,
                    succeeded
                        ? "ok"
                        : outcome.TimedOut
                            ? "did not finish in time"
                            : $"exit {outcome.ExitCode}",
                    errors)
                {
                    TimedOut = outcome.TimedOut,
                    Component = check.Component,
                    Reused = outcome.Reused,
                    DiagnosticOutput = succeeded
                        ? string.Empty
                        : BuildDiagnosticOutput(outcome.Stdout, outcome.Stderr),
                    DiagnosticOutputComplete = (outcome.Stdout?.Length ?? 0) + (outcome.Stderr?.Length ?? 0) + 1 <= 80000
                });

                // A failing restore/ci has no node_modules for tsc/eslint/next to run
                // against, so continuing would only measure an empty tree and drown the
                // real failure.
                if (!succeeded && check.BlocksDependents)
                {
                    break;
                }
            }

            return results;
        }

        // ---- Output curation ------------------------------------------------

        internal static string StripAnsi(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return AnsiRegex.Replace(value, string.Empty);
        }

        /// <summary>
        /// Matches CSI escape sequences such as colour codes, so keyword matching and dedup see the
        /// same text whether or not a tool coloured its output.
        /// </summary>
        private static System.Text.RegularExpressions.Regex AnsiRegex { get; } = new(
            @"\x1B\[[0-9;?]*[ -/]*[@-~]",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        private static bool IsNpmLifecycleEnvelope(string line)
        {
            if (!line.StartsWith("npm error", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("npm ERR!", StringComparison.Ordinal))
            {
                return false;
            }

            // Cuts off as many characters as "npm error" has (nine), then trims '!' and spaces.
            // That covers both prefixes: "npm ERR! code 1" and "npm error code 1" both become
            // "code 1". The Math.Min guards a line shorter than the prefix.
            var normalized = line[Math.Min("npm error".Length, line.Length)..].TrimStart('!', ' ');

            return normalized.StartsWith("Lifecycle script", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("path ", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("workspace ", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("location ", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("command ", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("command failed", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("code 1", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("code 2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The repair loop works better from the first real error than from the tail of
        /// a build log: the tail is routinely a wall of npm lifecycle noise that pushes
        /// the signal off the end. Prefer lines that look like errors; fall back to the
        /// tail only when nothing matched at all.
        /// </summary>
        internal static IReadOnlyList<string> ExtractErrorLines(string stdout, string stderr)
        {
            var diagnostics = new List<string>();
            var envelopes = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // stderr comes first, so its lines lead the order and win the duplicate check over
            // identical stdout lines.
            foreach (var raw in (stderr + "\n" + stdout).Split('\n'))
            {
                var line = StripAnsi(raw).Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // This is a keyword match, not a parser. Any line mentioning one of these words
                // counts, including warnings that quote the word "error".
                var isSignal = line.Contains("error", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("cannot", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("not found", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("ERR!", StringComparison.Ordinal);

                // Duplicates are dropped after ANSI stripping and trimming, so the same message
                // printed by two tools or on both streams appears once.
                if (!isSignal || !seen.Add(line))
                {
                    continue;
                }

                (IsNpmLifecycleEnvelope(line) ? envelopes : diagnostics).Add(Clip(line));
            }

            // Machine diagnostics lead: ESLint phrases what the source must change
            // ("'clearDocument' is not defined"), while the envelope only names the
            // command that chose to fail. The fallback still preserves build traces
            // when no clear diagnostic exists.
            var lines = diagnostics.Take(5).ToList();
            // Envelope lines only fill whatever room the diagnostics left. The result never
            // exceeds five lines.
            if (lines.Count < 5)
            {
                lines.AddRange(envelopes.Take(5 - lines.Count));
            }

            // The tail is used only when no line matched at all. An empty result means both
            // streams were blank.
            return lines.Count > 0 ? lines : TailOf(stderr, stdout);
        }

        /// <summary>
        /// Caps each line at 240 characters so that one minified or stack-dump line cannot crowd
        /// out the others.
        /// </summary>
        private static string Clip(string line) => line.Length <= 240 ? line : line[..240];

        /// <summary>
        /// Bounded transcript of a failing check's output. The cap protects against
        /// pathological loops; when it applies, the latest output is kept.
        /// </summary>
        private static string BuildDiagnosticOutput(string? stdout, string? stderr)
        {
            // Blank stderr is left out entirely, so no stray leading newline appears. A null
            // stdout becomes empty.
            var combined = !string.IsNullOrWhiteSpace(stderr)
                ? stderr + "\n" + stdout
                : stdout ?? string.Empty;

            var normalized = StripAnsi(combined).Replace("\r\n", "\n").Trim();

            const int MaxDiagnosticCharacters = 80000;

            // Over the cap, only the last 80000 characters are kept, behind a marker line. The
            // earliest output is the part lost.
            return normalized.Length <= MaxDiagnosticCharacters
                ? normalized
                : "... earlier tool output omitted ...\n" + normalized[^MaxDiagnosticCharacters..];
        }

        private static IReadOnlyList<string> TailOf(string stderr, string stdout)
        {
            // Unlike the extractor, the tail reads stdout before stderr, so the last five lines
            // come from the end of stderr when it has output.
            var lines = (stdout + "\n" + stderr).Split('\n')
                .Select(raw => StripAnsi(raw).Trim())
                .Where(line => line.Length > 0)
                .ToArray();

            return lines.Length == 0
                ? Array.Empty<string>()
                : lines[^Math.Min(5, lines.Length)..].Select(Clip).ToArray();
        }
    }

    /// <summary>
    /// What running the build commands actually produced. A tool that was not present
    /// is its own outcome, distinct from a command that ran and failed: the loop and
    /// the reflection step need to tell "we have nothing to check with" apart from
    /// "your code does not compile", or they will either burn a repair attempt against
    /// something they cannot fix or stop short on a skip that should have triggered a
    /// repair.
    /// </summary>
    public sealed record BuildCommandOutcome(bool Executed, int ExitCode, string Stdout, string Stderr, string? SkipReason = null)
    {
        public static BuildCommandOutcome Ran(int exitCode, string stdout, string stderr)
        {
            return new BuildCommandOutcome(true, exitCode, stdout, stderr);
        }

        public static BuildCommandOutcome ToolchainMissing(string reason)
        {
            // -1 is only a placeholder here. Executed is false, so callers report a skip and never
            // read the exit code.
            return new BuildCommandOutcome(false, -1, string.Empty, string.Empty, reason);
        }

        /// <summary>
        /// A command that outlived its budget. Distinct from an ordinary non-zero exit:
        /// the reflection step and the repair loop both need to say "it did not finish",
        /// not "it failed", because the fix for each is different. <see cref="Executed"/>
        /// stays true — the toolchain ran — so this is measured as a failure, not a skip.
        /// </summary>
        public static BuildCommandOutcome Timeout(int exitCode, string stdout, string stderr)
        {
            // Executed stays true, so a timeout is measured as a failure and reaches the repair
            // path.
            return new BuildCommandOutcome(true, exitCode, stdout, stderr) { TimedOut = true };
        }

        /// <summary>
        /// Whether this answer came from <see cref="TaskBuildReuseCache"/> rather
        /// than a fresh run. A reused answer was produced by an earlier execution, so
        /// its check is not reported again as newly completed.
        /// </summary>
        public bool Reused { get; init; }

        /// <summary>
        /// Why a reused answer was accepted.
        /// </summary>
        public string? ReuseReason { get; init; }

        /// <summary>
        /// The build execution this outcome came from.
        /// </summary>
        public string? ExecutionId { get; init; }

        /// <summary>
        /// The process was killed for running past its budget. Output captured before
        /// the kill is kept, but a truncated log is not authoritative, so callers must
        /// not feed it to the repair model as though it were a complete diagnosis.
        /// </summary>
        public bool TimedOut { get; init; }
    }
}
