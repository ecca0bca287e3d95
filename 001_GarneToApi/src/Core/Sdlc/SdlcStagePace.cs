namespace GarneTo.Api.Core.Sdlc;

/// <summary>The pace of one stage; Variance is positive when late.</summary>
public sealed record SdlcStagePace(string Key, SdlcPaceKind Kind, TimeSpan Variance);
