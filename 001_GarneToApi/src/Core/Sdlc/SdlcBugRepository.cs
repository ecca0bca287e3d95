/*
 * Records for SDLC bugs: the draft supplied when filing one, the stored bug with its revision and
 * its fix and verification details, and the summary counts.
 */
namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcBugDraft(
    string Title,
    string Report,
    string FoundIn,
    string Severity,
    string Owner,
    int? ExpectedRevision = null);

/// <summary>
/// A new bug starts at revision 1; fix times, verification, task and suite fields stay null unless
/// given.
/// </summary>
public sealed record SdlcBug(
    string Id, string Title, string Report, string FoundIn, string Severity, string Status,
    string Owner, string RootCause, string Fix, string Commit, string ProvingTest,
    DateTimeOffset Created, int Revision = 1, DateTimeOffset? FixedAt = null,
    DateTimeOffset? VerifiedAt = null, string? VerifiedRun = null, string? TaskId = null,
    DateTimeOffset? FixStartedAt = null, string? SuiteIdentity = null);

/// <summary>
/// AverageFixHours is nullable, unlike the counts.
/// </summary>
public sealed record SdlcBugMetrics(
    int Open, int Fixed, int Verified, int FoundAfterQa, double? AverageFixHours,
    IReadOnlyDictionary<string, int> ByStatus,
    IReadOnlyDictionary<string, int> BySeverity);
