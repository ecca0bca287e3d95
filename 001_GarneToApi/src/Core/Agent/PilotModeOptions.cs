/*
 * Bindable settings for the "PilotMode" configuration section: an on/off switch plus per-session
 * count and text-length limits with their defaults.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class PilotModeOptions
{
    public const string SectionName = "PilotMode";

    public bool Enabled { get; set; }
    public int MaxSessions { get; set; } = 200;
    public int MaxRunsPerSession { get; set; } = 200;
    public int MaxFeedbackPerSession { get; set; } = 100;
    public int MaxReviewDecisionsPerSession { get; set; } = 200;
    public int MaxNoteLength { get; set; } = 500;
    public int MaxPromptLength { get; set; } = 8000;
}
