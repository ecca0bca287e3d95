namespace GarneTo.Api.Core.Artifacts;

/// <summary>
/// What the store keeps about one saved artifact; ArtifactId is what OpenReadAsync takes.
/// </summary>
public sealed class ArtifactMetadata
{
    public string ArtifactId { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public long Length { get; init; }
    public string Location { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
