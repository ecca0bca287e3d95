/*
 * Detects whether a compose file's healthcheck blocks call curl or wget, and patches a Dockerfile
 * so that curl is installed in its last build stage. The compose check works on indentation: a
 * healthcheck block is every following non-blank line indented deeper than the "healthcheck:" key,
 * with IndentOf measuring the depth. The Dockerfile patch chooses apk or apt-get by whether the
 * last FROM line mentions alpine.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

internal static class ScaffoldHealthcheckSanitizer
{
    /// <summary>
    /// Word boundaries mean a longer word such as "curly" does not count as a call to curl.
    /// </summary>
    private static readonly Regex CurlOrWget = new(@"\b(curl|wget)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // healthcheck: test: ["CMD-SHELL", "curl -f http://127.0.0.1:$PORT/ || exit 1"]
    public static bool ComposeUsesCurlHealthcheck(string composeContent)
    {
        if (string.IsNullOrWhiteSpace(composeContent))
        {
            return false;
        }

        // Normalising CRLF first keeps a trailing '\r' out of the lines, so a CRLF file splits the
        // same way as an LF file.
        var lines = composeContent.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (!lines[i].TrimStart().StartsWith("healthcheck:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: if "    healthcheck:" has indent 4, then "      test: [..curl..]" at indent
            // 6 is inside the block, and "    ports:" at indent 4 ends it.
            var indentEnd = IndentOf(lines[i]);
            for (var j = i + 1; j < lines.Length; j++)
            {
                // Blank lines do not end the block, so a gap inside a healthcheck still lets the
                // scan reach its test line.
                if (lines[j].Trim().Length == 0)
                {
                    continue;
                }

                if (IndentOf(lines[j]) <= indentEnd)
                {
                    break; // left the healthcheck block
                }

                if (CurlOrWget.IsMatch(lines[j]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Installs curl in the FINAL stage of a runtime Dockerfile, right after its
    // FROM line, unless the final stage already installs curl or wget. Returns the
    // sanitized Dockerfile, or null when it has no FROM line or needs no change.
    public static string? EnsureCurlInFinalStage(string dockerfileContent)
    {
        if (string.IsNullOrWhiteSpace(dockerfileContent))
        {
            return null;
        }

        // The lines go into a list so that Insert can add the install line in place.
        var lines = dockerfileContent.Replace("\r\n", "\n").Split('\n').ToList();
        var lastFrom = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            // Every FROM line overwrites lastFrom, so the last one found (the final stage of a
            // multi-stage build) wins; a tab after FROM is not matched.
            if (lines[i].TrimStart().StartsWith("FROM ", StringComparison.OrdinalIgnoreCase))
            {
                lastFrom = i;
            }
        }

        if (lastFrom < 0)
        {
            return null;
        }

        var finalStage = string.Join("\n", lines.Skip(lastFrom));
        // The install command and curl or wget must be on the same line to count.
        if (Regex.IsMatch(finalStage, @"(apk\s+add|apt-get\s+install|apt\s+install|microdnf\s+install|yum\s+install|dnf\s+install)[^\n]*\b(curl|wget)\b", RegexOptions.IgnoreCase))
        {
            return null; // final stage installs curl itself
        }

        var from = lines[lastFrom];
        // "alpine" anywhere on the FROM line, in the image name or the tag, selects apk; every
        // other image gets apt-get.
        var isAlpine = from.Contains("alpine", StringComparison.OrdinalIgnoreCase);
        var installLine = isAlpine
            ? "RUN apk add --no-cache curl"
            : "RUN apt-get update && apt-get install -y curl && rm -rf /var/lib/apt/lists/*";

        // The install line goes directly after FROM, so every later instruction in that stage can
        // use curl. The result is joined with "\n", so CRLF input comes back as LF.
        lines.Insert(lastFrom + 1, installLine);
        return string.Join("\n", lines);
    }

    private static int IndentOf(string line)
    {
        var count = 0;
        foreach (var c in line)
        {
            if (c == ' ') { count++; continue; }
            // A tab counts as two spaces, so "\t  test:" measures 4.
            if (c == '\t') { count += 2; continue; }
            break;
        }

        return count;
    }
}
