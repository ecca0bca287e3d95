namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Pure decision rule for the read-only intent guarantee.
///
/// When the user's intent forbids changes ("without changing anything"), the pipeline may still read,
/// outline, and answer, but no step and no result artifact may mutate the workspace. A run that produced a
/// diff or any changed file in that mode has violated the guarantee; this rule names that violation so
/// callers share one definition instead of re-deriving it from individual signals.
/// </summary>
public static class ReadOnlyRunGuard
{
    /// <summary>User-facing refusal returned when a read-only run's proposed change is suppressed.</summary>
    public const string RefusalMessage =
        "You asked me to look into this without changing anything, so I have not written to the workspace. " +
        "The explanation above stands on its own; tell me to go ahead and I will make the change.";

    /// <summary>True when <paramref name="changesForbidden"/> and the run's response would mutate the
    /// workspace either through a diff artifact or a changed file (including modify-type responses).</summary>
    public static bool IsViolation(bool changesForbidden, string responseType, bool hasDiff, int changedFileCount)
    {
        if (!changesForbidden)
        {
            return false;
        }

        // A modify-type response counts as a violation even with no diff and no changed files.
        return hasDiff || changedFileCount > 0 || string.Equals(responseType, "modify", StringComparison.OrdinalIgnoreCase);
    }
}
