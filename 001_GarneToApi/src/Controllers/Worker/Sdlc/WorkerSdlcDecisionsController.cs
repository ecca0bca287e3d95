namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>Approve payload: the named approver and an optional override reason.</summary>
public sealed record SdlcApproveRequest(string? Approver, string? OverrideReason);

/// <summary>The attributed person a decision is recorded against.</summary>
public sealed record SdlcPersonRequest(string? By);

/// <summary>An exit criterion's state, who set it, and the supporting evidence.</summary>
public sealed record SdlcCriterionRequest(bool Met, string? By, string Evidence);

/// <summary>Planned finish write payload.</summary>
public sealed record SdlcPlannedFinishRequest(DateOnly PlannedFinish, string? By,
    string? Reason = null);

/// <summary>Delivery timestamp write payload.</summary>
public sealed record SdlcDeliveryRequest(DateTimeOffset Delivery, string? By,
    string? Reason = null);
