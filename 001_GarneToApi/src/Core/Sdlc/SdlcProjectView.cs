namespace GarneTo.Api.Core.Sdlc;

/// <summary>A project together with where it stands — what the project page shows.</summary>
/// <param name="Pace">Ahead of time or behind it, and the stages needing signatures.</param>
public sealed record SdlcProjectView(SdlcProject Project, SdlcProjectPace Pace);

/// <summary>One project's chat as last persisted — the overlay another device picks up.
/// The API stores the messages opaque and versioned.</summary>
/// <param name="Version">Milliseconds since the epoch, stamped by the writing device.</param>
public sealed record SdlcChatOverlay(long Version, System.Text.Json.JsonElement Messages);
