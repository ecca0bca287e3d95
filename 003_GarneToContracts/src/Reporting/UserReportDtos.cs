namespace GarneTo.Contracts.Reporting;

/// <summary>
/// User report lifecycle states.
/// </summary>
public static class UserReportStatuses
{
    /// <summary>
    /// Wire values are lowercase snake_case strings; IsValid compares them exactly and is
    /// case-sensitive, so "New" or "wont-fix" are rejected.
    /// </summary>
    public const string New = "new";
    public const string Investigating = "investigating";
    public const string Resolved = "resolved";
    /// <summary>
    /// Adding a state here also requires adding it to IsValid, which lists every constant
    /// explicitly.
    /// </summary>
    public const string WontFix = "wont_fix";

    /// <summary>True when <paramref name="value"/> is a valid report lifecycle status.</summary>
    public static bool IsValid(string value) => value is New or Investigating or Resolved or WontFix;
}

/// <summary>Model call usage counts for one provider and model, included in a user report.</summary>
public sealed record UserReportModelUsage(
    string Provider,
    string Model,
    int Calls,
    int InputTokens,
    int OutputTokens);

/// <summary>
/// One event preserved in a user report, with its time, kind, text and related file paths.
/// </summary>
public sealed record UserReportEvent(
    DateTimeOffset At,
    string Kind,
    string Text,
    IReadOnlyList<string> Files);
