namespace GarneTo.Api.Core.Deployments;

/// <summary>A zipped static build: Bytes is the zip's size, TotalBytes the files' uncompressed sum.</summary>
public sealed record StaticBundle(
    string Path,
    long Bytes,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<string> SkippedFiles,
    DateTimeOffset CreatedAt);
