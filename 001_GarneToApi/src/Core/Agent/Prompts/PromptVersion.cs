/*
 * Represents a major.minor prompt version, printed as "v1.0".
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public sealed record PromptVersion(
    int Major,
    int Minor = 0)
{
    public override string ToString() => $"v{Major}.{Minor}";

    public static PromptVersion Parse(string value)
    {
        // Strips whitespace and leading v or V characters, then splits on dots and drops empty
        // parts. "V2" gives 2.0, an empty string gives 1.0, "1.2.3" gives 1.2, and non-numeric
        // parts throw.
        var normalized = value.Trim().TrimStart('v', 'V');
        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return new PromptVersion(
            int.Parse(parts.ElementAtOrDefault(0) ?? "1"),
            int.Parse(parts.ElementAtOrDefault(1) ?? "0"));
    }
}
