using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// The client's proposed action.
/// </summary>
public sealed record ActionRequest
{
    /// <summary>
    /// Defaults to an empty list rather than null, so a request that omits promotions still
    /// enumerates safely.
    /// </summary>
    public IReadOnlyList<OptionalTestPromotion> OptionalPromotions { get; init; } = Array.Empty<OptionalTestPromotion>();

    public required string ActionId { get; init; }

    public required string TaskId { get; init; }

    public string? ConversationId { get; init; }

    public required string Tool { get; init; }

    public required IReadOnlyList<ActionPart> Parts { get; init; }

    public required IReadOnlyList<string> Targets { get; init; }

    public string? PayloadHash { get; init; }

    /// <summary>Client claim that the action touches sensitive data.</summary>
    public bool Sensitive { get; init; }

    /// <summary>
    /// Advisory: the model's declaration that the call is safe.
    /// </summary>
    public bool? ModelDeclaredSafe { get; init; }

    /// <summary>
    /// Client claim that the tool cannot be undone.
    /// </summary>
    public bool Irreversible { get; init; }

    /// <summary>
    /// Required on every request, so an action can never reach approval without a stated risk.
    /// </summary>
    public required ActionRisk Risk { get; init; }

    public string? Rationale { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Optional here, so a request can arrive without the diff, command or address the owner would
    /// review.
    /// </summary>
    public ActionPreview? Preview { get; init; }

    /// <summary>
    /// Null unless the action runs a configured probe, whose workspace root then bounds where it
    /// may run.
    /// </summary>
    public ProbeApprovalScope? ProbeScope { get; init; }

    public bool Offer { get; init; }

    public bool RequiresExplicitApproval { get; init; }

    /// <summary>
    /// True when this request is the model authoring a brand-new test file.
    /// Never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool OwnTestFile { get; init; }
}
