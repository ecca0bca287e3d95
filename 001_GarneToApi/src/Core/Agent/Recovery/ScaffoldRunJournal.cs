using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// A diagnostic record of what the scaffold run did: every event it emitted and how the
/// run ended. It only writes in-process and never feeds back into the run.
/// </summary>
/// <remarks>
/// Where it writes: <c>{workspaceRoot}/.garneto/scaffold-run-{timestamp}.jsonl</c>.
/// Disable with <c>GARNETO_SCAFFOLD_JOURNAL=0</c> (or <c>false</c>).
/// </remarks>
internal sealed class ScaffoldRunJournal : IDisposable
{
    /// <summary>
    /// Setting this to "0" or to "false" in any casing turns the journal off; any other value, or
    /// leaving it unset, keeps it on.
    /// </summary>
    private const string EnableVariable = "GARNETO_SCAFFOLD_JOURNAL";
    // Past this the tail is cut off, so a large build output doesn't make every journal
    // multi-megabyte.
    private const int MaxTerminalOutputChars = 20_000;

    /// <summary>
    /// Web defaults give camelCase property names, and with indenting off each entry fits on one
    /// line, which the .jsonl format requires.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    /// <summary>
    /// The log is appended to many times, so it is written as UTF-8 with no byte-order mark;
    /// otherwise marks could end up partway through the file.
    /// </summary>
    private static readonly UTF8Encoding NoBomUtf8 = new(false);

    /// <summary>
    /// A null path means the journal is inert and every write call returns at once.
    /// </summary>
    private readonly string? _path;
    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private int _sequence;
    private bool _completed;
    private bool _disposed;

    private ScaffoldRunJournal(string? path, ILogger? logger)
    {
        _path = path;
        _logger = logger;
    }

    /// <summary>
    /// Starts a journal for a run — or returns an inert one when disabled/unavailable,
    /// so the run loop never branches on whether journalling is on.
    /// </summary>
    public static ScaffoldRunJournal Open(string workspaceRoot, string objective, string appDepth, ILogger? logger)
    {
        // Any failure here, such as an unwritable folder, falls through to an inert journal rather
        // than reaching the caller.
        try
        {
            var toggle = Environment.GetEnvironmentVariable(EnableVariable);
            if (string.Equals(toggle, "0", StringComparison.Ordinal)
                || string.Equals(toggle, "false", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(workspaceRoot))
            {
                return new ScaffoldRunJournal(null, logger);
            }

            var folder = Path.Combine(workspaceRoot, ".garneto");
            Directory.CreateDirectory(folder);
            // The name only has second resolution, so two runs started in the same second share
            // one file, and their lines interleave in it.
            var path = Path.Combine(folder, $"scaffold-run-{DateTime.UtcNow:yyyyMMdd-HHmmss}.jsonl");

            var journal = new ScaffoldRunJournal(path, logger);
            journal.Append(new
            {
                type = "run_started",
                at = DateTime.UtcNow,
                objective,
                appDepth,
                workspaceRoot
            });
            logger?.LogInformation("Scaffold run journal (temporary diagnostic) writing to {Path}", path);
            return journal;
        }
        catch (Exception ex)
        {
            // A diagnostic must never get in the way of the run it observes.
            logger?.LogWarning(ex, "Scaffold run journal could not be opened; continuing without it.");
            return new ScaffoldRunJournal(null, logger);
        }
    }

    public bool Enabled => _path is not null;

    /// <summary>
    /// The trailing underscore keeps this name from hiding System.IO.Path, which the class uses
    /// unqualified.
    /// </summary>
    public string? Path_ => _path;

    /// <summary>Records one progress event exactly as it was emitted (rationale included —
    /// the model's own reasoning is part of what was decided).</summary>
    public void Record(ScaffoldProgress progress)
    {
        // A null event is dropped silently instead of raising an error, because recording must
        // never interrupt the run.
        if (_path is null || progress is null)
        {
            return;
        }

        Append(new
        {
            type = "progress",
            at = DateTime.UtcNow,
            kind = progress.Kind.ToString(),
            progress.Message,
            progress.Path,
            progress.Component,
            passed = progress.Passed,
            progress.Rationale,
            progress.CorrectionCause,
            progress.CorrectionRecheck,
            progress.DecisionQuestion,
            progress.DecisionChosen,
            progress.DecisionBecause,
            progress.LinesAdded,
            files = progress.ChangedFiles?.Select(file => file.Path).ToArray(),
            terminalOutput = Trim(progress.TerminalOutput)
        });
    }

    /// <summary>Records how the run ended, with the created files and each stage's build result.</summary>
    public void RecordCompletion(
        IReadOnlyList<string> createdFiles,
        IReadOnlyList<ScaffoldStageResult> stages)
    {
        // The flag is set even on an inert journal, so Dispose on that journal behaves the same
        // either way.
        _completed = true;
        if (_path is null)
        {
            return;
        }

        Append(new
        {
            type = "run_finished",
            at = DateTime.UtcNow,
            createdFiles = createdFiles?.Count ?? 0,
            files = createdFiles,
            stages = stages?.Select(stage => new
            {
                stage.StageName,
                files = stage.CreatedFiles?.Count ?? 0,
                buildVerified = stage.BuildAfterStage?.Verified,
                buildPassed = stage.BuildAfterStage?.AllPassed,
                buildErrors = stage.BuildAfterStage?.Summarize(),
                declined = stage.DeclinedBecause
            }).ToArray()
        });
    }

    /// <summary>Marks a run that never got far enough to complete — the silent-failure
    /// case this whole journal exists to expose.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A completed run writes no trailing marker, so a file that ends with
        // "run_ended_without_completing" always means completion was never recorded.
        if (_path is null || _completed)
        {
            return;
        }

        Append(new
        {
            type = "run_ended_without_completing",
            at = DateTime.UtcNow,
            note = "The run left RunAsync without recording a completion — it threw, was " +
                   "cancelled, or returned early. The last progress event above is where it got to."
        });
    }

    /// <summary>
    /// Example: 25,000 characters of output keep the first 20,000 plus a marker saying they were
    /// truncated; text at or below the limit comes back unchanged.
    /// </summary>
    private static string? Trim(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= MaxTerminalOutputChars)
        {
            return text;
        }

        return text[..MaxTerminalOutputChars] + $"\n…[truncated at {MaxTerminalOutputChars} chars]";
    }

    private void Append(object entry)
    {
        try
        {
            // The sequence number is taken before the lock, so under concurrent calls the lines
            // can appear in the file out of seq order; seq still gives the true ordering.
            var line = JsonSerializer.Serialize(
                new { seq = Interlocked.Increment(ref _sequence), entry }, JsonOptions);
            // The lock serialises appends from this instance only; it does not guard against other
            // processes writing the same file.
            lock (_gate)
            {
                // This opens and closes the file on every entry, so no handle is held and Dispose
                // has nothing to flush.
                File.AppendAllText(_path!, line + Environment.NewLine, NoBomUtf8);
            }
        }
        catch (Exception ex)
        {
            // Never let diagnostics throw into the run.
            _logger?.LogDebug(ex, "Scaffold run journal write failed.");
        }
    }
}
