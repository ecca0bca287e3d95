/*
 * Treats a task status as active unless it is terminal once underscores are removed and it is
 * lowercased. For example, "Failed_Validation" becomes "failedvalidation", which is inactive.
 */
namespace GarneTo.Api.Core.Sdlc;

public static class SdlcTaskFacts
{
    private static readonly HashSet<string> Terminal = new(StringComparer.Ordinal)
    {
        "completed", "failed", "cancelled", "blocked", "failedvalidation", "failedmaxattempts",
        "clarificationrequired", "paused"
    };

    public static bool IsActive(string status) => !Terminal.Contains(status.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant());
}
