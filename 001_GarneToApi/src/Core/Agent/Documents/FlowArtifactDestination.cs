/*
 * Checks a proposed artifact path against an ArtifactDestinationPolicy and returns the normalized
 * path plus whether it names a file already on disk. Each rejection is an
 * ArtifactDestinationException. Resolve screens the policy root and the path with
 * NeedsUnsafePathSyntax. It then requires the path to sit in an allowed category folder under the
 * root, or to equal the general file relative to the root. Next it walks the workspace segment by
 * segment, refusing reparse points. Last, it matches create or update against whether the file
 * exists.
 */
using System.Linq;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Documents;

public sealed class ArtifactDestinationException : Exception
{
    public ArtifactDestinationException(string message) : base(message) { }
}

/// Resolves every model-proposed destination against the Flow's fixed policy.
public static class FlowArtifactDestination
{
    public static (string Path, bool Exists) Resolve(
        string workspace,
        ArtifactDestinationPolicy policy,
        string? proposedPath,
        string operation)
    {
        // Both checks run before the proposed path is looked at, so a broken policy is reported
        // even when no path is given.
        if (string.IsNullOrWhiteSpace(policy.Root) || policy.Categories is null)
            throw new ArtifactDestinationException("The active flow has no valid artifact destination policy.");
        if (string.IsNullOrWhiteSpace(proposedPath))
            throw new ArtifactDestinationException("Choose an explicit artifact path in the active flow before generating the document.");

        var path = proposedPath.Trim().Replace('\\', '/');
        // Only trailing slashes are trimmed from the root, and the prefix test adds exactly one
        // back, so "docs/flow/" and "docs/flow" behave alike.
        var root = policy.Root.Replace('\\', '/').TrimEnd('/');
        if (NeedsUnsafePathSyntax(root) || NeedsUnsafePathSyntax(path) || !path.StartsWith(root + '/', StringComparison.Ordinal))
            throw new ArtifactDestinationException("The artifact must stay inside the active flow's artifact folder. No fallback to the general document folder is allowed.");

        // For example, with root "docs/flow" and path "docs/flow/adr/x.md", relative is "adr/x.md"
        // and first is 3, so "adr" must be a listed category; a file directly under the root
        // passes only as the general file.
        var relative = path[(root.Length + 1)..];
        var first = relative.IndexOf('/');
        var isGeneral = string.Equals(relative, policy.GeneralFile, StringComparison.Ordinal);
        if (!isGeneral && (first <= 0 || !policy.Categories.Contains(relative[..first], StringComparer.Ordinal)))
            throw new ArtifactDestinationException("Choose one of the active flow's allowed categories or its designated general artifact file.");

        if (operation is not ("create" or "update"))
            throw new ArtifactDestinationException("Specify whether this artifact is being created or revised before choosing its destination.");

        var full = Path.GetFullPath(workspace);
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new ArtifactDestinationException("Artifact destinations cannot follow symbolic links.");
        // The split also covers the root's own segments, and segments not yet on disk are skipped,
        // so a new file under new folders passes.
        foreach (var part in path.Split('/'))
        {
            full = Path.Combine(full, part);
            if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new ArtifactDestinationException("Artifact destinations cannot follow symbolic links.");
        }
        if (Directory.Exists(full)) throw new ArtifactDestinationException("Choose a file path, not a folder.");
        var exists = File.Exists(full);
        // An existing general file is accepted whatever the operation, even "create".
        if (exists && isGeneral)
            return (path, true);
        if (operation == "update" && !exists)
            throw new ArtifactDestinationException("The document selected for revision does not exist. Choose its actual saved path.");
        if (operation == "create" && exists)
            throw new ArtifactDestinationException("A document already exists at that path. Choose a new descriptive filename or explicitly request a revision.");
        return (path, operation == "update");
    }

    internal static bool NeedsUnsafePathSyntax(string value)
    {
        if (Path.IsPathRooted(value) || value.Any(character => char.IsControl(character) || ":*?<>|\"".Contains(character)))
            return true;
        return value.Split('/').Any(part =>
            string.IsNullOrWhiteSpace(part) || part != part.Trim() || part == "." || part == ".." || part.EndsWith('.'));
    }
}
