/*
 * Holds repository-indexing settings: a root path plus per-file size, symbol, edge and timeout
 * limits, all defaulted except RootPath.
 */
namespace GarneTo.Api.Core.Repository;

public sealed class RepositoryIndexOptions
{
    public const string SectionName = "RepositoryIndex";

    public string? RootPath { get; set; }

    /// <summary>
    /// 262,144 bytes is 256 KiB.
    /// </summary>
    public int MaxIndexedFileBytes { get; set; } = 262_144;

    public int MaxSymbolsPerFile { get; set; } = 40;

    public int MaxGraphEdgesPerFile { get; set; } = 300;

    public int SnapshotRefreshTimeoutSeconds { get; set; } = 15;
}
