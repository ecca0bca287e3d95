namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// What the owner will see for a proposed action — a diff, command, or URL.
/// The user sees what is being permitted before confirming, never after.
/// </summary>
public sealed record ActionPreview(string? Diff = null, string? Command = null, string? Url = null);
