/*
 * Regex tests over the text of an intent or a plan step that flag requests spanning many members,
 * such as adding logging to every controller method. The intent checks search the objective, the
 * original input and any plan_step_instructions sections, joined with newlines.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class ModifyScopeClassifier
{
    /// <summary>
    /// Without RegexOptions.Singleline, the .* does not cross newlines, so the quantifier word and
    /// the member noun must fall on the same line. Example: "log all controller actions" matches.
    /// </summary>
    private static readonly Regex BroadTargetRegex = new(
        @"\b(all|each|every|across|throughout|multiple|many)\b.*\b(controller|controllers|method|methods|action|actions|endpoint|endpoints|function|functions|constructor|constructors)\b|\b(all|each|every)\s+action\s+methods?\b|\bcontroller\s+methods?\b|\ball\s+controllers?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LoggingRegex = new(
        @"\blog(s|ging)?\b|\btrace\b|\binstrument(ation)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsBroadControllerLoggingIntent(AgentIntent intent)
    {
        var searchable = BuildSearchableIntentText(intent);
        // Both patterns must match: "add logging to every method" passes, while "add logging to
        // Foo" fails the broad test.
        return LoggingRegex.IsMatch(searchable) && BroadTargetRegex.IsMatch(searchable);
    }

    public static bool IsBroadMultiMemberIntent(AgentIntent intent)
    {
        return BroadTargetRegex.IsMatch(BuildSearchableIntentText(intent));
    }

    public static bool IsBroadMultiMemberStep(PlanStep step)
    {
        var searchable = $"{step.Description}\n{step.Scope}\n{step.Context}";
        return BroadTargetRegex.IsMatch(searchable);
    }

    private static string BuildSearchableIntentText(AgentIntent intent)
    {
        var sectionContent = string.Join(
            "\n",
            intent.RelevantSections
                .Where(section => string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
                .Select(section => section.Content));

        return $"{intent.Objective}\n{intent.OriginalInput}\n{sectionContent}";
    }
}
