namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Describes a plan's terminal status honestly: step failures are reported as failures,
/// prepared changes awaiting review are called out, and a run that changed no files
/// says so plainly.
/// </summary>
public static class PlanExecutionOutcome
{
    public static string Describe(int successCount, int failedCount, bool requiresExplicitReview, int changedFileCount)
    {
        // Failures outrank everything else: with any failed step the message never mentions review
        // or file counts, even if changes were prepared.
        if (failedCount > 0)
        {
            return successCount > 0
                ? $"Completed {successCount} step(s); {failedCount} step(s) failed."
                : $"All {failedCount} step(s) failed.";
        }

        // Review is reported before the file count, so a run awaiting review never claims files
        // were applied.
        if (requiresExplicitReview)
        {
            return "Prepared changes are ready for review.";
        }

        // Zero or negative counts both read as "nothing changed".
        if (changedFileCount <= 0)
        {
            return "Done — nothing needed changing.";
        }

        return changedFileCount == 1
            ? "Applied the change to 1 file."
            : $"Applied the change to {changedFileCount} files.";
    }
}
