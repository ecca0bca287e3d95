namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// One thing observed going wrong when an app was actually run — machine-checkable text
/// (humans read it too, via <see cref="ScaffoldRunReport.Summarize"/>), because a
/// correction pass reads this back to know what broke.
/// </summary>
/// <param name="What">What went wrong in plain terms.</param>
/// <param name="Diagnostics">The raw evidence behind it (e.g. compiler/SDK output).</param>
public sealed record ScaffoldRunFailure(string What, IReadOnlyList<string> Diagnostics);

/// <summary>
/// The outcome of running what the app just produced.
/// </summary>
public sealed record ScaffoldRunReport(
    ScaffoldRunStatus Status,
    IReadOnlyList<ScaffoldRunFailure> Failures,
    string? Address = null,
    string? MissingTool = null)
{
    /// <summary>The app was actually run — true for both a clean run and a run with
    /// observed failures.</summary>
    public bool Ran => Status == ScaffoldRunStatus.Ran;

    /// <summary>Ran and every observation came up clean.</summary>
    public bool Succeeded => Status == ScaffoldRunStatus.Ran && Failures.Count == 0;

    /// <summary>Ran and at least one failure was observed — the case a correction pass
    /// acts on, independently of the build verdict.</summary>
    public bool Failed => Status == ScaffoldRunStatus.Ran && Failures.Count > 0;

    /// <summary>
    /// Status NotApplicable means Ran, Succeeded and Failed are all false, and Summarize returns an
    /// empty string.
    /// </summary>
    public static ScaffoldRunReport NotApplicable()
        => new(ScaffoldRunStatus.NotApplicable, Array.Empty<ScaffoldRunFailure>());

    /// <summary>Naming the toolchain is the point — "isn't installed" with no name
    /// is an unactionable report.</summary>
    public static ScaffoldRunReport ToolUnavailable(string missingTool)
        => new(ScaffoldRunStatus.ToolUnavailable, Array.Empty<ScaffoldRunFailure>(),
            MissingTool: missingTool);

    /// <summary>
    /// Success and WithFailures share the Ran status; the only difference is whether Failures is
    /// empty. An empty list passed to WithFailures therefore reports as Succeeded.
    /// </summary>
    public static ScaffoldRunReport Success(string? address = null)
        => new(ScaffoldRunStatus.Ran, Array.Empty<ScaffoldRunFailure>(), address);

    public static ScaffoldRunReport WithFailures(IReadOnlyList<ScaffoldRunFailure> failures, string? address = null)
        => new(ScaffoldRunStatus.Ran, failures, address);

    /// <summary>The tool name for the user-facing narration — falls back to a generic
    /// phrase when no tool name was given.</summary>
    public string DescribeMissingTool()
        => string.IsNullOrWhiteSpace(MissingTool) ? "the runtime needed to start it" : MissingTool;

    /// <summary>The restatement of what was (or wasn't) observed, for the user.</summary>
    public string Summarize()
    {
        // The discard arms cover every status other than the two named above; only Ran reaches
        // them through the factories shown here.
        return Status switch
        {
            ScaffoldRunStatus.NotApplicable => string.Empty,
            ScaffoldRunStatus.ToolUnavailable =>
                $"Run check skipped — {DescribeMissingTool()} is not available here.",
            _ when Failures.Count == 0 =>
                "Run check passed — a test copy of the app starts and its API endpoints answer.",
            _ => "Run check FAILED — the app builds, but a test copy of it does not work when started:\n" +
                 string.Join("\n", Failures.Select(f => "✗ " + f.What))
        };
    }
}
