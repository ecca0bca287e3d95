namespace GarneTo.Api.Core.Agent.TestGeneration;

// How the outcome of a freshly generated test's first run is told to the user: a test written before
// the behaviour exists is expected to fail first, and each outcome becomes one verification step line.

public static class TestFirstNarration
{
    /// <summary>Only a result is narrated: a test that failed as expected, or one that passed before the fix.</summary>
    public static bool ShouldTellTheUser(RedGateOutcome outcome)
        => outcome is RedGateOutcome.FailedAsExpected or RedGateOutcome.PassedUnexpectedly;

    /// <summary>(status, target, detail) for one VerificationStep line, or null when nothing should be said.</summary>
    public static (string Status, string? Target, string? Detail)? StepResult(RedGateResult result)
    {
        // A missing Test or a blank path gives a null target rather than an empty one. Backslashes
        // become forward slashes, so the same test reads the same on every OS.
        var path = string.IsNullOrWhiteSpace(result.Test?.RelativePath) ? null : result.Test!.RelativePath.Replace('\\', '/');

        switch (result.Outcome)
        {
            case RedGateOutcome.FailedAsExpected:
                return ("done", path, (string?)null);
            case RedGateOutcome.PassedUnexpectedly:
                return ("failed", path, "passed before the fix");
            case RedGateOutcome.DidNotCompile:
                return ("failed", path, "did not compile, removed");
            case RedGateOutcome.FailedForAnotherReason:
                return ("failed", path, "failed for another reason, removed");
            default:
                // Any outcome not listed above produces no step line.
                return null;
        }
    }
}
