using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Review;

/// <summary>
/// Represents a capped snapshot of a repository included for review.
/// </summary>
public sealed record ReviewSelection(
    IReadOnlyList<string> Files,
    int Total,
    IReadOnlyList<ReviewArea> Areas,
    IReadOnlyList<string> AllFiles)
{
    /// <summary>
    /// TooLarge compares against Total, not Files.Count, so a selection capped to fewer files still
    /// reports the uncapped size; 21 files gives true.
    /// </summary>
    public bool TooLarge => Total > 20;
}
