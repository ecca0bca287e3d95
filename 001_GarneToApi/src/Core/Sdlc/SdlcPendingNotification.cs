namespace GarneTo.Api.Core.Sdlc;

/// <summary>A notification queued for the cloud while it is unsent; Identity spots duplicates.</summary>
public sealed record SdlcPendingNotification(
    string Identity,
    string Kind,
    string Reference,
    Guid? AssignedUser,
    string? StageKey);
