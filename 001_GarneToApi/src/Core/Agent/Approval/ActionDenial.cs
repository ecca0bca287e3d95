using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// The observation a tool returns when approval settle refuses an action, or when the user denies it
/// with feedback. The wording matters more than it looks: models ignore a bare "denied", and "denied"
/// reliably reads as "that intent was wrong — find another way to say it", which produces an identical
/// request a second time. Every message therefore states the concrete fact with the action's exact
/// target, says the action did NOT happen, closes the door on working around it, and tells the model
/// its next move (including when a user feedback note must be followed).
/// </summary>
public static class ActionDenial
{
    public static string Observation(ActionRequest action, ActionDecision decision)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(decision);

        // Only the first part's category shapes the effect text; an action with no parts uses
        // Other.
        var category = action.Parts.FirstOrDefault()?.Category ?? ActionCategory.Other;
        return JsonSerializer.Serialize(new
        {
            ok = false,
            status = decision.Source switch
            {
                ActionDecisionSource.Cancelled => "cancelled",
                // A settle window timing out and a channel shutting down are not refusals: the user was
                // never offered a choice, so the observation must not blame them or look permanent.
                ActionDecisionSource.SurfaceUnavailable => "approval_unavailable",
                _ => "denied_by_user"
            },
            action_id = action.ActionId,
            tool = action.Tool,
            effect = Effect(category, action.Targets),
            feedback = decision.Feedback,
            next_step = string.IsNullOrWhiteSpace(decision.Feedback)
                ? "Do not assume the action happened. Continue using only evidence already available, "
                    + "choose a non-equivalent permitted action, or explain what cannot be established."
                : "Do not assume the action happened and do not repeat it unchanged. Follow the user's "
                    + "feedback: take the different approach it asks for, or ask the user if it is unclear."
        });
    }

    /// <summary>
    /// For a write, the targets are listed so the model hears which files are unchanged, e.g.
    /// "a.cs, b.cs still have their original content"; with no targets every file is named as
    /// unchanged.
    /// </summary>
    private static string Effect(ActionCategory category, IReadOnlyList<string> targets) => category switch
    {
        ActionCategory.ReadFile => "The file was NOT read.",
        ActionCategory.WriteFile => targets.Count == 0
            ? "The change was NOT made. Every file still has its original content."
            : $"The change was NOT made. {string.Join(", ", targets)} still "
                + $"{(targets.Count == 1 ? "has its" : "have their")} original content.",
        ActionCategory.RunCommand => "The command did NOT run.",
        ActionCategory.Network => "No request was made.",
        ActionCategory.Mcp => "The MCP tool did NOT run.",
        ActionCategory.Git => "The git operation did NOT run.",
        ActionCategory.Deploy => "Nothing was deployed.",
        _ => "The requested action did NOT run."
    };
}
