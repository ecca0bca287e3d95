namespace GarneTo.Api.Core.Agent;

/// <summary>
/// User-facing closing word for a Modify answer.
/// </summary>
public static class ModifyClosingWord
{
    /// <summary>True when the closing word is empty or whitespace.</summary>
    public static bool IsMissing(string? text)
        => string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// A truthful backfill composed from the run's own structured outcome
    /// (applied changes / waiting-for-review), never invented content.
    /// </summary>
    public static string ForEmptyResponse(string status, int changedFileCount, bool hasDiff)
    {
        // A null status counts as not awaiting approval.
        var awaitingApproval = status != null && status.Contains("ApprovalRequired", StringComparison.OrdinalIgnoreCase);
        if (awaitingApproval)
        {
            // With something prepared, the message says nothing is written yet. Without changes,
            // it only says the run is paused for review.
            return changedFileCount > 0 || hasDiff
                ? "The change is prepared and waiting for your review before anything is written."
                : "This run is waiting for your review before it continues.";
        }

        // Zero or a negative count reports that nothing changed, even when hasDiff is true.
        if (changedFileCount <= 0)
        {
            return "Done — nothing needed changing.";
        }

        return changedFileCount == 1
            ? "Applied the change to 1 file."
            : $"Applied the change to {changedFileCount} files.";
    }
}
