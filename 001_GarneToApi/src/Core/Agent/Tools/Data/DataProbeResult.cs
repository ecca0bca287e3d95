/*
 * Holds a data probe's outcome as success, message, string-valued rows and a truncation flag;
 * Failed gives an unsuccessful result with no rows.
 */
namespace GarneTo.Api.Core.Agent.Tools.Data;

public sealed record DataProbeResult(
    bool Succeeded,
    string Message,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    bool Truncated)
{
    public bool QueryAttempted { get; init; }

    public static DataProbeResult Failed(string message) => new(false, message, Array.Empty<IReadOnlyDictionary<string, string>>(), false);
}
