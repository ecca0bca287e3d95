using System.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification
{
    /// <summary>
    /// Proof that the blocker in an edited tree is not a baseline failure.
    /// The original member supplies the same bounded build failures; a fresh
    /// scratch of the post-edit tree is checked with the same rooted commands.
    /// An empty baseline or a timeout leaves causation undecided.
    /// </summary>
    public sealed class BuildFailureProof : IDisposable
    {
        /// <summary>
        /// This matches the file name just before a "(" or ":" line number, as in "src/A.ts(9,7)"
        /// or "src/A.ts:9". Only the line is captured; a column after it stays as text.
        /// </summary>
        private static readonly Regex LineReference = new(
            @"(?<file>[^\s:()'""]+)(?<open>\(|:)(?<line>\d+)", RegexOptions.CultureInvariant);
        private readonly WorkspaceScratchCopy _copy;
        private readonly string[] _files;
        private readonly string _source;
        private int _attempts;
        private readonly bool _retained;

        private BuildFailureProof(string root, string[] files)
        {
            _source = Path.GetFullPath(root);
            var lease = TaskBuildReuseCache.BorrowScratch(
                root, ScratchPurpose.Baseline);
            _copy = lease.Copy;
            _retained = lease.Retained;
            _files = files;
        }

        public string Root => _copy.Root;

        public static BuildFailureProof Capture(
            string root, IEnumerable<string> changedFiles) =>
            new(root, ScaffoldBuildPlanner
                .ResolveBuildFileSet(root, changedFiles).ToArray());

        public void Dispose()
        {
            // A retained lease goes back to the reuse cache, so it must not be deleted here.
            if (!_retained)
                _copy.Dispose();
        }

        public async Task<BuildFailureProofResult> ProveAsync(
            ScaffoldVerificationReport after,
            IBuildCommandRunner runner,
            CancellationToken cancellationToken,
            TimeSpan? timeout = null,
            int maximumAttempts = 3)
        {
            using var timing = RunPhaseTiming.Measure(RunPhase.Proof);
            var executions = new List<ProofExecution>();
            var failed = after.Checks.Where(c =>
                c.Status == ScaffoldCheckStatus.Failed).ToArray();
            var claim = string.Join(", ", failed.Select(c => c.Label));

            ProofStep Step(
                string verdict, string observed, string? reason = null) =>
                new()
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kind = "buildFailureCause",
                    Claim = claim,
                    Probe = new ProofProbe(
                        _files.FirstOrDefault(),
                        string.Join(
                            "\n",
                            executions.Select(e => e.Command))),
                    Ran = executions.LastOrDefault(),
                    Executions = [.. executions],
                    Verdict = verdict,
                    Observed = Redact(observed),
                    Reason = reason
                };

            // Execution results are reported through the runner's callback, so adding to the list
            // is locked against concurrent calls.
            void OnExecution(ProofExecution execution)
            {
                lock (executions)
                    executions.Add(execution);
            }

            // The counter is shared by every call on this instance, so retries stop after
            // maximumAttempts even when calls run at once. A zero or negative budget stops before
            // any build starts.
            if (Interlocked.Increment(ref _attempts) > maximumAttempts ||
                (timeout is { } proofBudget && proofBudget <= TimeSpan.Zero))
            {
                return new(Step(
                    "couldNotRun", "", "proofBudgetExhausted"), null);
            }
            // With nothing failing, or a check that timed out after the edit, there is nothing to
            // compare against.
            if (failed.Length == 0 || after.Checks.Any(c => c.TimedOut))
                return new(Step(
                    "couldNotRun", "", "noComparableFailure"), null);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // The same budget also bounds each command in the runner, so no single command can
            // outlast the whole proof.
            deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));
            try
            {
                var baselineRunner = new SystemBuildProofRunner(_copy.Root,
                    ScaffoldBuildPlanner.Plan(_copy.Root, _files),
                    runner, timeout ?? TimeSpan.FromSeconds(60), OnExecution);
                var before = await new ScaffoldBuildVerifier(
                    baselineRunner, null, false)
                    .VerifyAsync(_copy.Root, _files, deadline.Token)
                    .ConfigureAwait(false);
                var seen = failed.Select(
                    c => (Check: c,
                        Before: before.Checks.FirstOrDefault(
                            b => b.Label == c.Label))).ToArray();
                var beforeOutput = string.Join("\n",
                    before.Checks.Select(c => string.IsNullOrWhiteSpace(
                        c.DiagnosticOutput) ? c.Detail : c.DiagnosticOutput));
                // Every failing check needs a finished baseline counterpart; otherwise causation
                // is left undecided rather than inferred.
                if (seen.Any(c => c.Before is null ||
                    c.Before.Status == ScaffoldCheckStatus.Skipped ||
                    c.Before.TimedOut))
                    return new(Step("couldNotRun", beforeOutput,
                        "baselineIncomplete"), before);
                // The baseline refutes the claim only if it produced checks and every one passed.
                // An empty baseline falls through to "differentFailures".
                if (before.Checks.Count > 0 && before.Checks.All(
                    c => c.Status == ScaffoldCheckStatus.Passed && !c.TimedOut))
                    return new(Step("refuted", beforeOutput), before);
                // "holds" needs matching labels, equal details, complete output on both sides and
                // every record reproduced. Any gap leaves the result undecided.
                if (seen.All(c =>
                    c.Before!.Status == ScaffoldCheckStatus.Failed &&
                    c.Before!.Detail == c.Check.Detail &&
                    c.Check.DiagnosticOutputComplete &&
                    c.Before!.DiagnosticOutputComplete &&
                    !string.IsNullOrWhiteSpace(c.Check.DiagnosticOutput) &&
                    // Comparable records are anchored to the original tree.
                    // The fresh baseline names identical relative files and
                    // messages; only file positions may move with the diff.
                    ReproducesEveryRecord(c.Before!.DiagnosticOutput!,
                        MapThroughTheChange(CanonicalEvidence(
                            c.Check.DiagnosticOutput)))))
                {
                    return new(Step("holds", beforeOutput), before);
                }
                return new(Step(
                    "couldNotRun", beforeOutput, "differentFailures"),
                    before);
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                return new(Step("couldNotRun", "", "timedOut"), null);
            }
            catch (Exception ex)
                when (ex is System.IO.IOException or
                    UnauthorizedAccessException or InvalidOperationException)
            {
                return new(Step(
                    "couldNotRun", "", "baselineUnavailable"), null);
            }
        }

        // Recovery evidence is fed back to providers, so it stays redacted
        // and bounded in length.
        private static string Redact(string value) =>
            SecretRedactor.Redact(value, 3000);

        // The comparison is only between two records of the same command.
        // Their roots are the only value intentionally left out of evidence.
        private string CanonicalEvidence(string value) =>
            value.Replace(
                 _copy.Root, "<workspace>", StringComparison.Ordinal)
             .Replace(_copy.Root.Replace(
                 '\\', '/'), "<workspace>", StringComparison.Ordinal)
             .Replace(
                 _source, "<workspace>", StringComparison.Ordinal)
             .Replace(_source.Replace('\\', '/'),
                 "<workspace>", StringComparison.Ordinal);

        // Two sides that differ only in a `(`/`:` line number still reproduce
        // the same record once every recorded position maps through the diff:
        //   error TS2322: src/A.ts(9,7)   <->   src/A.ts(3,7)
        // so the comparison normalizes files this proof changed. It never
        // turns a file or message difference into reproduction.
        private string MapThroughTheChange(string after)
        {
            var maps = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in _files)
            {
                try
                {
                static string[] Lines(string text) => text
                    .ReplaceLineEndings("\n").Split('\n');

                var now = Path.Combine(_copy.Root, file);
                var was = Path.Combine(_source, file);
                if (!File.Exists(now) || !File.Exists(was))
                    continue;
                var current = File.ReadAllText(now);
                var original = File.ReadAllText(was);
                // Files that did not change keep their line numbers, so they get no map and their
                // references stay as written.
                if (current == original)
                    continue;
                // Keys are stored with forward slashes and without a leading "./", so they match
                // the normalized file group in the regex callback.
                maps[file.Replace('\\', '/').TrimStart('.', '/')] =
                    LineMap(Lines(original), Lines(current));
                }
                catch (Exception ex) when (ex is
                    System.IO.IOException or UnauthorizedAccessException)
                {
                }
            }
            // With nothing to map, the diagnostics compare exactly as they were captured.
            if (maps.Count == 0)
                return after;
            return LineReference.Replace(after, match =>
            {
                var file = match.Groups["file"].Value.Replace('\\', '/');
                // The key is relative to the root, so a match on a path suffix also catches
                // absolute or prefixed paths in compiler output. The suffix starts at "/" so that
                // "b.ts" does not match "ab.ts".
                var map = maps.FirstOrDefault(pair =>
                    file.Equals(pair.Key, StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith("/" + pair.Key,
                        StringComparison.OrdinalIgnoreCase)).Value;
                if (map is null || !int.TryParse(match.Groups["line"].Value,
                        out var line))
                {
                    return match.Value;
                }
                // Line numbers outside the map, and lines left at 0 by the alignment, get no
                // position.
                var current = line >= 1 && line <= map.Length ? map[line - 1] : 0;
                // A deleted line has no position in the changed tree; a
                // constant keeps both sides of the comparison equal.
                return match.Groups["file"].Value + match.Groups["open"].Value +
                    (current > 0 ? current.ToString() : "changed-line");
            });
        }

        // Longest-common-subsequence alignment: a changed file's lines map to
        // their lines in the other version by content rather than by
        // arithmetic.
        internal static int[] LineMap(string[] now, string[] was)
        {
            var map = new int[now.Length];
            var head = 0;
            var lastNow = now.Length;
            var lastWas = was.Length;
            // ordinal: build tools echo source text byte-for-byte, and the
            // platforms that can run this engine compare it the same way.
            while (head < lastNow && head < lastWas && now[head] == was[head])
                map[head++] = head;
            var tail = 0;
            while (tail < lastNow - head && tail < lastWas - head &&
                now[lastNow - 1 - tail] == was[lastWas - 1 - tail])
            {
                // Tail lines match one-for-one, so this position maps to the 1-based baseline line
                // that many steps from the end. With 10 and 8 lines and tail 0, line 10 maps to
                // line 8.
                map[lastNow - 1 - tail] = lastWas - tail;
                tail++;
            }
            var nowMiddle = lastNow - head - tail;
            var wasMiddle = lastWas - head - tail;
            // With no middle block left, or a table of over four million cells, the unmatched
            // lines stay 0 and later show as "changed-line" instead of spending quadratic memory.
            // A 2,001 by 2,000 middle is just over the limit.
            if (nowMiddle == 0 || wasMiddle == 0 ||
                (long)nowMiddle * wasMiddle > 4_000_000)
            {
                return map;
            }
            // The table has one extra row and column of zeros, so the suffix recurrence can read i
            // + 1 and j + 1 at the edges without bounds checks.
            var length = new int[nowMiddle + 1, wasMiddle + 1];
            for (var i = nowMiddle - 1; i >= 0; i--)
            {
                for (var j = wasMiddle - 1; j >= 0; j--)
                {
                    length[i, j] = now[head + i] == was[head + j]
                        ? length[i + 1, j + 1] + 1
                        : Math.Max(length[i + 1, j], length[i, j + 1]);
                }
            }
            var a = 0;
            var b = 0;
            while (a < nowMiddle && b < wasMiddle)
            {
                if (now[head + a] == was[head + b])
                {
                    // Only matched lines get a position; the +1 turns the zero-based index into
                    // the 1-based line number that compilers print.
                    map[head + a] = head + b + 1;
                    a++;
                    b++;
                }
                else if (length[a + 1, b] >= length[a, b + 1])
                {
                    a++;
                }
                else
                {
                    b++;
                }
            }
            return map;
        }

        // Multiset inclusion, not set equality: every line of the changed
        // tree's record must appear in the baseline at least as often. Only
        // an empty record reproduces nothing.
        private bool ReproducesEveryRecord(string before, string after)
        {
            // Files and message texts compare record for record.
            var remaining = CanonicalEvidence(before).Split('\n')
                .Where(line => line.Length > 0)
                .GroupBy(line => line, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(),
                    StringComparer.Ordinal);
            var now = CanonicalEvidence(after).Split('\n')
                .Where(l => l.Length > 0).ToArray();
            foreach (var line in now)
            {
                if (!remaining.TryGetValue(line, out var left) || left == 0)
                    return false;
                remaining[line] = left - 1;
            }
            // An empty record gives false, so no diagnostics never counts as reproduction.
            return now.Length > 0;
        }
    }

    /// <summary>
    /// Runs only the planned baseline commands inside the scratch root,
    /// bounded by the proof timeout; anything else returns ToolchainMissing.
    /// </summary>
    internal sealed class SystemBuildProofRunner : IBuildCommandRunner
    {
        private readonly string _root;
        private readonly IReadOnlyList<BuildCheck> _plan;
        private readonly IBuildCommandRunner _inner;
        private readonly TimeSpan _timeout;
        private readonly Action<ProofExecution> _observe;

        public SystemBuildProofRunner(
            string root, IReadOnlyList<BuildCheck> plan,
            IBuildCommandRunner inner, TimeSpan timeout,
            Action<ProofExecution> observe)
        {
            _root = root;
            _plan = plan;
            _inner = inner;
            _timeout = timeout;
            _observe = observe;
        }

        public async Task<BuildCommandOutcome> RunAsync(
            BuildCheck check, string workspaceRoot,
            CancellationToken cancellationToken = default)
        {
            var rootFull = Path.GetFullPath(_root);
            var targetFull = Path.GetFullPath(
                Path.Combine(rootFull, check.RelativeWorkingDirectory));
            // A command must match a planned one field by field, including its environment
            // compared without regard to order. It must also run inside the scratch root. The
            // separator suffix on the prefix test stops a sibling such as "root2" from passing.
            var authorized = string.Equals(
                Path.GetFullPath(workspaceRoot), rootFull,
                StringComparison.OrdinalIgnoreCase) &&
                _plan.Any(planned =>
                    planned.FileName == check.FileName &&
                    planned.Arguments == check.Arguments &&
                    planned.RelativeWorkingDirectory ==
                        check.RelativeWorkingDirectory &&
                    planned.InstallsDependencies ==
                        check.InstallsDependencies &&
                    (planned.Environment ?? new Dictionary<string, string>())
                        .OrderBy(p => p.Key).SequenceEqual(
                            (check.Environment ??
                                new Dictionary<string, string>())
                            .OrderBy(p => p.Key)))
                && (targetFull.Equals(rootFull,
                    StringComparison.OrdinalIgnoreCase) ||
                    targetFull.StartsWith(rootFull +
                        Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase));
            if (!authorized)
                return BuildCommandOutcome.ToolchainMissing(
                    "proofCommandOutsidePlan");
            // A linked working directory could lead the build out of the
            // scratch tree, so every level up to the root must be real.
            for (var directory = new DirectoryInfo(targetFull);
                directory is not null; directory = directory.Parent)
            {
                // The walk starts at the target and stops at the root, so linked directories above
                // the scratch root are not examined.
                if (directory.LinkTarget is not null)
                    return BuildCommandOutcome.ToolchainMissing(
                        "proofWorkingDirectoryIsLink");
                if (directory.FullName.Equals(rootFull,
                    StringComparison.OrdinalIgnoreCase))
                    break;
            }
            var timing = Stopwatch.StartNew();
            // A caller may be bound tighter but never be granted more time:
            // a stuck subprocess would otherwise pin the shared proof slots.
            var result = await _inner.RunAsync(check with
            {
                Timeout = check.Timeout is { } requested && requested < _timeout
                    ? requested : _timeout
            }, _root, cancellationToken).ConfigureAwait(false);
            // Only commands that actually ran are recorded, so refused or missing toolchains leave
            // no execution behind.
            if (result.Executed)
            {
                _observe(new ProofExecution(
                    check.FileName + " " + check.Arguments,
                    result.ExitCode,
                    timing.Elapsed.TotalMilliseconds));
            }
            return result;
        }
    }
}
