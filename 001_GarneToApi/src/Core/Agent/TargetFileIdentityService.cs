/*
 * Builds a fingerprint of a source file and works out which of several same-named files a request
 * means. Resolve reads the target if it exists and records its size, line count, SHA-256 and a
 * 20-line preview. It parses the text with Roslyn for the first namespace, the first class and up
 * to 40 method signatures, and lists other files with the same name. ResolveCandidates parses
 * every same-named file under the workspace. It then picks a target: an explicit or existing
 * in-workspace path first, then the active editor if it matches a candidate, then the first
 * candidate. Paths come back with forward slashes.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class TargetFileIdentityService : ITargetFileIdentityService
{
    private readonly IWorkspacePathResolver _workspacePathResolver;

    public TargetFileIdentityService(IWorkspacePathResolver workspacePathResolver)
    {
        _workspacePathResolver = workspacePathResolver;
    }

    public TargetFileIdentity Resolve(string workspaceRoot, string targetPath)
    {
        var absolutePath = _workspacePathResolver.ResolveAbsolutePath(targetPath, workspaceRoot);
        var exists = File.Exists(absolutePath);
        // A missing file gives empty content, which still splits into one empty line, so LineCount
        // is 1, not 0.
        var content = exists ? File.ReadAllText(absolutePath) : string.Empty;
        var lines = SplitLines(content);
        var methodSignatures = ExtractMethodSignatures(content);
        var typeIdentity = ExtractTypeIdentity(content);
        // The search matches by file name anywhere below the root, so it includes the target
        // itself when that file exists.
        var sameNameCandidates = FindSameNameCandidates(workspaceRoot, Path.GetFileName(targetPath))
            .Select(path => path.Replace('\\', '/'))
            .ToArray();

        // The hash covers the decoded text re-encoded as UTF-8, so it can differ from the raw file
        // bytes (for example when a byte-order mark was stripped while reading). FileSize, by
        // contrast, is the on-disk length.
        return new TargetFileIdentity
        {
            WorkspaceRoot = NormalizePath(workspaceRoot),
            TargetPath = NormalizePath(targetPath),
            AbsolutePath = NormalizePath(absolutePath),
            Exists = exists,
            FileSize = exists ? new FileInfo(absolutePath).Length : 0,
            LineCount = lines.Length,
            Sha256 = exists ? ComputeSha256(content) : string.Empty,
            Namespace = typeIdentity.Namespace,
            ClassName = typeIdentity.ClassName,
            Methods = methodSignatures,
            SameNameCandidates = sameNameCandidates,
            Preview = lines.Take(20).ToArray(),
        };
    }

    public TargetResolutionResult ResolveCandidates(
        string workspaceRoot,
        string targetPath,
        string? activeEditorPath = null)
    {
        var normalizedWorkspace = NormalizePath(workspaceRoot);
        var normalizedTarget = NormalizePath(targetPath);
        var normalizedEditor = NormalizePath(activeEditorPath);
        var fileName = Path.GetFileName(normalizedTarget);

        // Every candidate is read and parsed, and each one is marked Low risk and Recommended
        // whatever it contains.
        var candidates = FindSameNameCandidates(workspaceRoot, fileName)
            .Select(path =>
            {
                var content = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                var typeIdentity = ExtractTypeIdentity(content);
                return new TargetResolutionCandidate
                {
                    Path = NormalizePath(Path.GetRelativePath(workspaceRoot, path)),
                    Namespace = typeIdentity.Namespace,
                    Class = typeIdentity.ClassName,
                    Methods = ExtractMethodSignatures(content),
                    Risk = "Low",
                    Recommended = true,
                };
            })
            .ToArray();

        var resolvedTarget = _workspacePathResolver.ResolveAbsolutePath(targetPath, workspaceRoot);
        var exists = File.Exists(resolvedTarget);
        var relativeTarget = NormalizePath(Path.GetRelativePath(workspaceRoot, resolvedTarget));
        // A target counts as explicit only if it contains a slash or backslash: "src/Foo.cs" is
        // explicit, "Foo.cs" is not.
        var hasExplicitPath = !string.IsNullOrWhiteSpace(normalizedTarget)
            && (normalizedTarget.Contains('/', StringComparison.Ordinal)
                || normalizedTarget.Contains('\\', StringComparison.Ordinal));
        // Needs the file to exist and its path to start with the workspace plus "/", compared
        // case-insensitively on every platform.
        var isInsideWorkspace = exists
            && NormalizePath(resolvedTarget).StartsWith(normalizedWorkspace + "/", StringComparison.OrdinalIgnoreCase);

        // Zero and one candidate are both labelled SingleCandidate.
        var mode = candidates.Length switch
        {
            0 => "SingleCandidate",
            1 => "SingleCandidate",
            _ => "MultipleCandidates",
        };

        // The default is the first candidate in enumeration order. With no candidates it falls
        // back to the target's relative path, even if that file does not exist.
        var selectedTarget = candidates.FirstOrDefault()?.Path ?? relativeTarget;
        // The precedence means "Foo.cs" that exists at the workspace root is inside the workspace
        // and resolves as ExplicitPath even without a slash.
        if (hasExplicitPath || isInsideWorkspace)
        {
            mode = "ExplicitPath";
            selectedTarget = relativeTarget;
        }
        else if (!string.IsNullOrWhiteSpace(normalizedEditor))
        {
            // The editor file is chosen only when it matches a candidate path case-insensitively.
            // Otherwise the mode based on the candidate count stays.
            var editorRelative = NormalizePath(Path.GetRelativePath(
                workspaceRoot,
                _workspacePathResolver.ResolveAbsolutePath(activeEditorPath!, workspaceRoot)));
            if (candidates.Any(c => string.Equals(c.Path, editorRelative, StringComparison.OrdinalIgnoreCase)))
            {
                mode = "ActiveEditor";
                selectedTarget = editorRelative;
            }
        }

        return new TargetResolutionResult
        {
            RequestedName = fileName,
            ResolutionMode = mode,
            SelectedTarget = selectedTarget,
            Candidates = candidates,
        };
    }

    /// <summary>
    /// Returns nothing for a blank root or name or a missing directory. The recursive search drops
    /// any path that passes through a bin or obj directory.
    /// </summary>
    private static IReadOnlyList<string> FindSameNameCandidates(string workspaceRoot, string fileName)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(workspaceRoot))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(workspaceRoot, fileName, SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// CRLF is folded to LF before splitting, and a trailing newline adds a final empty element:
    /// "a\nb\n" gives three lines.
    /// </summary>
    private static string[] SplitLines(string content) =>
        (content ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

    /// <summary>
    /// Takes the first namespace and first class in document order. Records, structs and interfaces
    /// are not counted as the class.
    /// </summary>
    private static (string Namespace, string ClassName) ExtractTypeIdentity(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return (string.Empty, string.Empty);
        }

        var tree = CSharpSyntaxTree.ParseText(content);
        var root = tree.GetRoot();
        var namespaceName = root.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault()?.Name.ToString() ?? string.Empty;
        var className = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault()?.Identifier.Text ?? string.Empty;
        return (namespaceName, className);
    }

    private static IReadOnlyList<string> ExtractMethodSignatures(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Array.Empty<string>();
        }

        var tree = CSharpSyntaxTree.ParseText(content);
        var root = tree.GetRoot();
        // Bodies are removed so only declarations remain. Identical text from repeated
        // declarations collapses, and only the first 40 distinct signatures in document order are
        // kept.
        return root.DescendantNodes().OfType<MethodDeclarationSyntax>()
            .Select(method => method.WithBody(null).WithExpressionBody(null).ToString().Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(40)
            .ToArray();
    }

    private static string ComputeSha256(string content)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
        var hash = sha.ComputeHash(bytes);
        // Gives 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Null or whitespace becomes an empty string.
    /// </summary>
    private static string NormalizePath(string? path) =>
        string.IsNullOrWhiteSpace(path) ? string.Empty : path.Replace('\\', '/');
}
