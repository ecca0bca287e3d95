/*
 * Immutable record holding three independent flags: Architecture, TechDesign and Overview.
 */
namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcDesignProgress(
    bool Architecture,
    bool TechDesign,
    bool Overview);
