/*
 * Records describe a requested CLI action, a pending patch and a prompt answer, while
 * ApprovalPolicy maps an action or a batch of changes to approve, ask or deny. The outcome depends
 * on the auto-approval level and on whether the session is interactive; a non-interactive session
 * denies wherever an interactive one would ask.
 */
using System.Text.Json;

namespace PelvoRia.Interaction;

public sealed record CliActionRequest(
    string ActionId,
    string Tool,
    IReadOnlyList<CliActionPart> Parts,
    IReadOnlyList<string> Targets,
    string? Description = null,
    bool Offer = false,
    bool Probe = false,
    string? Command = null,
    string? ProbeSource = null,
    IReadOnlyList<CliOptionalPromotion>? OptionalPromotions = null,
    bool RequiresExplicitApproval = false);

public sealed record CliPendingPatch(string ApprovalId, string TargetPath, string Diff);

public sealed record ApprovalPolicy(AutoApproval AutoApproval, bool IsInteractive)
{
    private enum KnownActionCategory
    {
        Unknown,
        ReadFile,
        WriteFile,
        RunCommand,
        Network,
        Mcp,
        Git,
        Deploy,
        Other
    }

    public static ApprovalPolicy InteractiveAsk { get; } = new(AutoApproval.None, true);

    /// <summary>
    /// Checks run in a fixed order: offers, explicit-approval actions, the All level, then part
    /// categories. Example: with Edits and parts "writefile" and "runcommand", one part fails, so
    /// the result is Ask or Deny.
    /// </summary>
    public ApprovalDisposition ForAction(CliActionRequest action)
    {
        // Offers are never approved; under All or outside interactive sessions they are denied
        // outright.
        if (action.Offer)
        {
            return AutoApproval is AutoApproval.All || !IsInteractive
                ? ApprovalDisposition.Deny
                : ApprovalDisposition.Ask;
        }

        // Placed before the All check, so these actions still need a person even under All.
        if (action.RequiresExplicitApproval)
            return IsInteractive ? ApprovalDisposition.Ask : ApprovalDisposition.Deny;

        if (AutoApproval == AutoApproval.All)
            return ApprovalDisposition.Approve;

        var categories = action.Parts.Select(part => ParseCategory(part.Category)).ToArray();
        // The length check keeps part-less actions from being approved, since All over an empty
        // array is true.
        if (categories.Length > 0 && categories.All(category =>
            (category == KnownActionCategory.WriteFile && AutoApproval == AutoApproval.Edits) ||
            (category == KnownActionCategory.RunCommand && AutoApproval == AutoApproval.Commands)))
            return ApprovalDisposition.Approve;

        return IsInteractive ? ApprovalDisposition.Ask : ApprovalDisposition.Deny;
    }

    /// <summary>
    /// Changes are approved only under Edits or All.
    /// </summary>
    public ApprovalDisposition ForChanges()
    {
        if (AutoApproval is not (AutoApproval.Edits or AutoApproval.All))
            return IsInteractive ? ApprovalDisposition.Ask : ApprovalDisposition.Deny;
        return ApprovalDisposition.Approve;
    }

    /// <summary>
    /// Parsing ignores case; null or unmatched text yields Unknown, which no auto-approval level
    /// matches.
    /// </summary>
    private static KnownActionCategory ParseCategory(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out KnownActionCategory category)
            ? category
            : KnownActionCategory.Unknown;
}

public sealed record PromptDecision(
    string Decision,
    string Grant = "once",
    string? Feedback = null,
    IReadOnlyList<string>? ExcludedPromotionIds = null);
