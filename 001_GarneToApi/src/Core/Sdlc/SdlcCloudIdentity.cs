namespace GarneTo.Api.Core.Sdlc;

/// <summary>Identity returned by the shared project authority.</summary>
public sealed record SdlcCloudIdentity(Guid UserId, string Name, string Role);
