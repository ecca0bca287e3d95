namespace GarneTo.Api.Core.Sdlc;

/// <summary>Metadata of an uploaded project input file.</summary>
/// <param name="Name">File name.</param><param name="Size">File size in bytes.</param><param name="ModifiedAt">Last modified time.</param>
/// <param name="Path">Relative path of the file.</param>
public sealed record SdlcInputFile(string Name, long Size, DateTimeOffset ModifiedAt, string Path);

/// <summary>Result of probing a git repository.</summary>
/// <param name="Reachable">Whether the repository could be reached.</param><param name="NeedsSignIn">Whether sign-in is required.</param>
/// <param name="Provider">Git provider name.</param><param name="Branches">Branch names.</param>
/// <param name="Problem">Problem description, if any.</param>
public sealed record SdlcGitProbe(bool Reachable, bool NeedsSignIn, string Provider, IReadOnlyList<string> Branches, string? Problem);

/// <summary>A project artifact path and its content.</summary>
public sealed record SdlcArtifact(string Path, string Content);
