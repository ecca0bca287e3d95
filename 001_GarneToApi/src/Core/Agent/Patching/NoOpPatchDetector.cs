/*
 * Flags patches that do not meaningfully change an approved file, returning recoverable NoOpPatch
 * details, or null when the patch passes. Detect checks in order: identical content hashes, no
 * changed file matching an approved path, a difference only in trailing whitespace or CRLF, and,
 * when required tokens are given, none of them present.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching;

public sealed class NoOpPatchDetector
{
    private readonly IContentHashService _contentHashService;

    public NoOpPatchDetector(IContentHashService? contentHashService = null)
    {
        _contentHashService = contentHashService ?? new ContentHashService();
    }

    public AgentFailureDetails? Detect(
        string objective,
        string beforeContent,
        string afterContent,
        IReadOnlyList<string> changedFiles,
        IReadOnlyList<string> approvedFiles,
        IReadOnlyList<string>? requiredTokens = null)
    {
        // Null contents are hashed as empty strings.
        var beforeHash = _contentHashService.Compute(beforeContent ?? string.Empty);
        var normalizedAfterContent = afterContent ?? string.Empty;
        var afterHash = _contentHashService.Compute(normalizedAfterContent);

        if (string.Equals(beforeHash, afterHash, StringComparison.OrdinalIgnoreCase))
        {
            return NoOp("before and after file hash is identical");
        }

        // An empty changed-file list always counts as a no-op.
        if (changedFiles.Count == 0 || !changedFiles.Any(file => approvedFiles.Any(scope => PathLikeMatch(scope, file))))
        {
            return NoOp("no approved file changed");
        }

        var beforeNormalized = NormalizeWhitespace(beforeContent ?? string.Empty);
        var afterNormalized = NormalizeWhitespace(afterContent ?? string.Empty);
        if (string.Equals(beforeNormalized, afterNormalized, StringComparison.Ordinal))
        {
            return NoOp("change appears to be unrelated whitespace-only formatting");
        }

        var semanticTokens = (requiredTokens ?? Array.Empty<string>()).Where(token => !string.IsNullOrWhiteSpace(token)).ToArray();
        // A single matching token is enough, and blank tokens are ignored.
        if (semanticTokens.Length > 0 && !semanticTokens.Any(token =>
            normalizedAfterContent.Contains(token, StringComparison.Ordinal)))
        {
            return NoOp("required semantic token not present after patch");
        }

        return null;

    }

    private static AgentFailureDetails NoOp(string reason)
    {
        return new AgentFailureDetails
        {
            FailureType = AgentFailureType.NoOpPatch,
            Reason = reason,
            Recoverable = true
        };
    }

    private static bool PathLikeMatch(string left, string right)
    {
        // There is no segment boundary and either side may be the suffix, so "Foo.cs" also matches
        // "src/MyFoo.cs".
        var normalizedLeft = (left ?? string.Empty).Replace('\\', '/');
        var normalizedRight = (right ?? string.Empty).Replace('\\', '/');
        return normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase)
               || normalizedRight.EndsWith(normalizedLeft, StringComparison.OrdinalIgnoreCase)
               || normalizedLeft.EndsWith(normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeWhitespace(string value)
    {
        // Only CRLF and trailing spaces are removed. Indentation changes, blank-line changes and
        // lone CR still count as real changes.
        return string.Join('\n', (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(line => line.TrimEnd()));
    }
}
