/*
 * Immutable request records for SDLC cloud connection, team, preference and local permission
 * calls; members with defaults are null when omitted.
 */
namespace GarneTo.Api.Controllers.Worker.Sdlc;

public sealed record SdlcCloudConnection(Guid? ProjectId = null);
public sealed record SdlcTeamInvite(string Email, string Role);
public sealed record SdlcTeamRole(string Role);
public sealed record SdlcTeamApprovers(IReadOnlyList<Guid> Users);
public sealed record SdlcTeamPreference(string Kind, bool InApp, bool Email);
public sealed record SdlcLocalPermission(string Action, string? StageKey=null);
/// <summary>
/// A null UserId clears the stage owner.
/// </summary>
public sealed record SdlcTeamOwner(Guid? UserId = null);
