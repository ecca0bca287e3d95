using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.CiCd;

// Recognizes prompts that ask to set up / add a CI pipeline.
public static class CiPipelineIntent
{
    // "set up|add|create …  ci|build pipeline|ci/cd"; "github actions workflow/ci"; bare "github actions workflow".
    private static readonly Regex SetupSignal = new(
        @"\b(set\s*up|setup|add|create|generate|configure|scaffold|initialize|init|enable)\b[^.\n]{0,40}\b(ci|ci/?cd|continuous\s+integration|build\s+pipeline|ci\s+pipeline|pipeline)\b"
        + @"|\b(add|create|generate|set\s*up|setup|configure)\b[^.\n]{0,30}\b(github\s+actions?|gh\s+actions?|actions?\s+workflow|workflow\s+file|\.github/workflows)\b"
        + @"|\bgithub\s+actions?\s+(workflow|ci|pipeline)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any fix or debug word vetoes the whole prompt, even when it also holds a setup phrase.
    /// </summary>
    private static readonly Regex NotSetup = new(
        @"\b(fix|debug|why|failing|failed|broken|is\s+red|troubleshoot|rerun|re-run|retry)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsCiSetupRequest(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        var p = prompt.Trim();
        // The veto runs before the setup match, so "fix the CI pipeline setup" returns false.
        if (NotSetup.IsMatch(p)) return false; // debugging/fix requests are excluded
        return SetupSignal.IsMatch(p);
    }
}
