/*
 * Implements agent tools that read, write, list, search, hash and diff files confined to the
 * request's working directory. Each concrete tool parses its JSON input with the shared getters
 * and passes the path through ResolvePath, which throws when the result falls outside the root.
 * Each then does its work synchronously and returns a completed task. Exceptions are caught per
 * tool and turned into failed results carrying the exception message, so callers get a result
 * object rather than a throw. Output objects are serialized to JSON with web defaults, and
 * reported paths are root-relative with forward slashes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.FileSystem;

/// <summary>
/// Base class for file and search tools.
/// </summary>
public abstract class FileToolBase : IAgentTool
{
    /// <summary>
    /// Web defaults give camelCase property names, so output objects serialize with
    /// lower-case-first keys whatever their members are called.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Gets the tool name.
    /// </summary>
    public abstract string ToolName { get; }

    /// <summary>
    /// Gets a value indicating the tool risk level.
    /// </summary>
    public virtual ToolRiskLevel RiskLevel => ToolRiskLevel.Low;

    /// <summary>
    /// Executes the file tool.
    /// </summary>
    public abstract Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    /// <param name="request">The tool request.</param>
    /// <param name="output">The output payload.</param>
    /// <param name="observation">The user-safe observation.</param>
    /// <returns>A successful result.</returns>
    protected static AgentToolResult Succeeded(AgentToolRequest request, object output, string observation)
    {
        // The output is serialized to a JsonElement here, so the result carries a JSON snapshot
        // rather than the live object; a serialization error is thrown into the calling tool's
        // catch block.
        return new AgentToolResult
        {
            RequestId = request.RequestId,
            ToolName = request.ToolName,
            Succeeded = true,
            Observation = observation,
            Output = JsonSerializer.SerializeToElement(output, JsonOptions)
        };
    }

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    /// <param name="request">The tool request.</param>
    /// <param name="reason">The failure reason.</param>
    /// <returns>A failed result.</returns>
    protected static AgentToolResult Failed(AgentToolRequest request, string reason)
    {
        // The same reason fills both the observation and the error message; Output is left at its
        // default since there is nothing to report.
        return new AgentToolResult
        {
            RequestId = request.RequestId,
            ToolName = request.ToolName,
            Succeeded = false,
            Observation = reason,
            ErrorMessage = reason
        };
    }

    /// <summary>
    /// Resolves a path under the request working directory.
    /// </summary>
    /// <param name="request">The tool request.</param>
    /// <param name="relativePath">The relative path.</param>
    /// <returns>The absolute path.</returns>
    protected static string ResolvePath(AgentToolRequest request, string relativePath)
    {
        // Both checks run before any path math, so a missing working directory or path gives an
        // InvalidOperationException that the tools turn into a failed result.
        if (string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            throw new InvalidOperationException("WorkingDirectory is required for file tools.");
        }

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new InvalidOperationException("Path is required for file tools.");
        }

        var root = Path.GetFullPath(request.WorkingDirectory);
        // Both slash styles are mapped to the platform separator, so "src/a.cs" and "src\a.cs"
        // resolve the same way on Windows and Linux; on Linux a backslash therefore can never be
        // part of a file name here.
        var normalizedPath = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // GetFullPath collapses "." and ".." segments before the containment test, so with root
        // /work the input "src/../../etc/hosts" becomes /etc/hosts and is rejected; a rooted input
        // is not refused outright but must still land under the root.
        var combined = Path.IsPathRooted(normalizedPath)
            ? Path.GetFullPath(normalizedPath)
            : Path.GetFullPath(Path.Combine(root, normalizedPath));

        if (!IsUnderRoot(root, combined))
        {
            // The tools catch this like any other exception and report it as a failed result with
            // this message.
            throw new UnauthorizedAccessException("File tool path is outside the approved workspace root.");
        }

        return combined;
    }

    /// <summary>
    /// Converts an absolute path to a root-relative path.
    /// </summary>
    /// <param name="request">The tool request.</param>
    /// <param name="absolutePath">The absolute path.</param>
    /// <returns>The root-relative path.</returns>
    protected static string ToRelativePath(AgentToolRequest request, string absolutePath)
    {
        // For root C:\work and the file C:\work\src\a.cs this yields "src/a.cs", and the root
        // itself yields ".".
        return Path.GetRelativePath(Path.GetFullPath(request.WorkingDirectory), Path.GetFullPath(absolutePath))
            .Replace('\\', '/');
    }

    /// <summary>
    /// Computes a SHA-256 hash for text content.
    /// </summary>
    /// <param name="content">The content.</param>
    /// <returns>The hex hash.</returns>
    protected static string ComputeHash(string content)
    {
        // The hash is taken over the decoded text re-encoded as UTF-8, not over the raw file
        // bytes, so files that differ only in a byte order mark or source encoding can hash alike.
        var bytes = Encoding.UTF8.GetBytes(content);
        // Convert.ToHexString returns 64 upper-case hex characters for a SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Counts lines consistently.
    /// </summary>
    /// <param name="content">The content.</param>
    /// <returns>The number of lines.</returns>
    protected static int CountLines(string content)
    {
        if (content.Length == 0)
        {
            return 0;
        }

        // CRLF is folded first so it counts as one break, then any lone CR; a trailing newline
        // adds an empty final segment, so "a\nb\n" counts 3 while "a\nb" counts 2.
        return content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Length;
    }

    /// <summary>
    /// Reads a required string property from tool input.
    /// </summary>
    /// <param name="input">The input JSON.</param>
    /// <param name="propertyName">The property name.</param>
    /// <param name="required">Whether the property is required.</param>
    /// <returns>The property value.</returns>
    protected static string GetString(JsonElement input, string propertyName, bool required = true)
    {
        // A property that exists but is not a JSON string, such as a number or null, is treated as
        // missing; an empty string is returned as is and satisfies the required check.
        if (input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? string.Empty;
        }

        if (required)
        {
            throw new InvalidOperationException($"Input property '{propertyName}' is required.");
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads an optional Boolean property.
    /// </summary>
    /// <param name="input">The input JSON.</param>
    /// <param name="propertyName">The property name.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The Boolean value.</returns>
    protected static bool GetBoolean(JsonElement input, string propertyName, bool defaultValue = false)
    {
        // Only JSON true and false are accepted; a string such as "true" or a number falls back to
        // the default.
        if (input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(propertyName, out var value) &&
            value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean();
        }

        return defaultValue;
    }

    /// <summary>
    /// Reads a string array.
    /// </summary>
    /// <param name="input">The input JSON.</param>
    /// <param name="propertyName">The property name.</param>
    /// <returns>The strings.</returns>
    protected static IReadOnlyList<string> ReadStringArray(JsonElement input, string propertyName)
    {
        // A missing or non-array property gives an empty list rather than an error.
        if (input.ValueKind != JsonValueKind.Object ||
            !input.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string elements and blank strings are dropped, so ["a", 1, " "] yields just "a".
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? string.Empty)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    /// <summary>
    /// Checks whether a search pattern is acceptable.
    /// </summary>
    /// <param name="pattern">The pattern.</param>
    /// <returns>True when the pattern is usable.</returns>
    protected static bool IsSafeSearchPattern(string pattern)
    {
        // Only emptiness and a 200-character cap are checked; IsMatch escapes the pattern, so no
        // regex syntax needs validating here.
        return !string.IsNullOrWhiteSpace(pattern) && pattern.Length <= 200;
    }

    /// <summary>
    /// Determines whether a value matches a literal search pattern.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="pattern">The literal pattern.</param>
    /// <returns>True when matched.</returns>
    protected static bool IsMatch(string value, string pattern)
    {
        // Escaping turns the pattern into a literal, case-insensitive substring test: "base.cs"
        // matches "src/FileToolBase.cs", while "*.cs" matches only names that literally contain
        // "*.cs".
        return Regex.IsMatch(value, Regex.Escape(pattern), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool IsUnderRoot(string root, string path)
    {
        // The trailing separator keeps a sibling that shares the prefix from passing: with root
        // /work, the path /workspace/a fails because it does not start with "/work/".
        var normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var normalizedPath = Path.GetFullPath(path);
        // The second clause admits the root itself, for example "." from the list and search
        // tools, which has no trailing separator and would fail the prefix test; the comparison
        // ignores case only on platforms whose file systems are usually case-insensitive.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return normalizedPath.StartsWith(normalizedRoot, comparison) ||
            string.Equals(normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), comparison);
    }

    private static string EnsureTrailingSeparator(string value)
    {
        // A value that already ends in a separator, such as the drive root "C:\", is left alone so
        // the prefix never gets a doubled separator.
        return value.EndsWith(Path.DirectorySeparatorChar) || value.EndsWith(Path.AltDirectorySeparatorChar)
            ? value
            : value + Path.DirectorySeparatorChar;
    }
}

/// <summary>
/// Reads a UTF-8 text file under the working directory.
/// </summary>
public sealed class ReadFileTool : FileToolBase
{
    public override string ToolName => "ReadFile";

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // GetString throws when "path" is absent and ResolvePath throws outside the root; both
            // land in the catch below as failed results.
            var path = ResolvePath(request, GetString(request.Input, "path"));
            if (!File.Exists(path))
            {
                return Task.FromResult(Failed(request, "File was not found."));
            }

            // ReadAllText honours a byte order mark and otherwise decodes as UTF-8.
            var content = File.ReadAllText(path);
            // The hash and line count come from the same helpers as GetFileHash and WriteFile, so
            // for identical text all three report the same hash.
            return Task.FromResult(Succeeded(
                request,
                new
                {
                    path = ToRelativePath(request, path),
                    content,
                    hash = ComputeHash(content),
                    lineCount = CountLines(content)
                },
                "File read successfully."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }
}

/// <summary>
/// Writes a UTF-8 text file under the working directory.
/// </summary>
public sealed class WriteFileTool : FileToolBase
{
    public override string ToolName => "WriteFile";
    /// <summary>
    /// Writing is rated above the Low default that the read-only tools inherit.
    /// </summary>
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Medium;

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The target name is resolved before content is read, so a request lacking every name
            // property fails with the path message even when content is present.
            var relativePath = ResolveWriteTarget(request);
            var path = ResolvePath(request, relativePath);
            // content is required, but an empty string is accepted and produces an empty file.
            var content = GetString(request.Input, "content");
            // The parent directory is created first so writes into new subfolders succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // WriteAllText overwrites any existing file and encodes as UTF-8 without a byte order
            // mark.
            File.WriteAllText(path, content);

            // Reading back and hashing both sides confirms that the text on disk decodes to
            // exactly what was requested before success is reported.
            var writtenContent = File.ReadAllText(path);
            var writtenHash = ComputeHash(writtenContent);
            var requestedHash = ComputeHash(content);
            // Both hashes come from ComputeHash and are upper-case, so the case-insensitive
            // comparison behaves like an exact one.
            if (!string.Equals(writtenHash, requestedHash, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(Failed(
                    request,
                    $"The file was written to {ToRelativePath(request, path)} but reading it back does not match " +
                    $"what was written, so the change cannot be reported as delivered."));
            }

            return Task.FromResult(Succeeded(
                request,
                new
                {
                    path = ToRelativePath(request, path),
                    hash = writtenHash,
                    lineCount = CountLines(content),
                    bytesWritten = Encoding.UTF8.GetByteCount(content)
                },
                "File written successfully."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }

    /// <summary>
    /// Names are tried in order "path", "fileName", then "filename", and the first non-blank one
    /// wins, so {"path":"a.txt","fileName":"b.txt"} writes a.txt.
    /// </summary>
    private static string ResolveWriteTarget(AgentToolRequest request)
    {
        var path = GetString(request.Input, "path", required: false);
        if (!string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var fileName = GetString(request.Input, "fileName", required: false);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        fileName = GetString(request.Input, "filename", required: false);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        throw new InvalidOperationException("Input property 'path' or 'fileName' is required.");
    }
}

/// <summary>
/// Lists files under the working directory.
/// </summary>
public sealed class ListFilesTool : FileToolBase
{
    public override string ToolName => "ListFiles";

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var requestedPath = GetString(request.Input, "path", required: false);
            // A blank or missing path lists the root itself, which IsUnderRoot admits through its
            // root-equality clause.
            var directory = ResolvePath(request, string.IsNullOrWhiteSpace(requestedPath) ? "." : requestedPath);
            // Listing defaults to the top directory only, unlike SearchFiles.
            var recursive = GetBoolean(request.Input, "recursive");
            if (!Directory.Exists(directory))
            {
                return Task.FromResult(Failed(request, "Directory was not found."));
            }

            // Files under any bin, obj or .git folder are skipped by matching that name between
            // separators anywhere in the full path; sorting comes before the cap, so the 500 kept
            // are the first alphabetically, and count reports the capped number, not the total.
            var files = Directory.EnumerateFiles(directory, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Select(file => ToRelativePath(request, file))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .Take(500)
                .ToArray();

            return Task.FromResult(Succeeded(
                request,
                new { files, count = files.Length },
                "Files listed successfully."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }
}

/// <summary>
/// Searches file names under the working directory.
/// </summary>
public sealed class SearchFilesTool : FileToolBase
{
    public override string ToolName => "SearchFiles";

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // pattern is required, so a missing one throws into the catch, while an empty or
            // over-long one gets the explicit message below.
            var pattern = GetString(request.Input, "pattern");
            if (!IsSafeSearchPattern(pattern))
            {
                return Task.FromResult(Failed(request, "Search pattern is empty or too long."));
            }

            var requestedPath = GetString(request.Input, "path", required: false);
            var directory = ResolvePath(request, string.IsNullOrWhiteSpace(requestedPath) ? "." : requestedPath);
            // Search recurses by default, so a bare pattern scans the whole tree under the path.
            var recursive = GetBoolean(request.Input, "recursive", defaultValue: true);
            if (!Directory.Exists(directory))
            {
                return Task.FromResult(Failed(request, "Directory was not found."));
            }

            // Matching runs on the root-relative path, so a pattern can hit folder names too:
            // "tools/" matches every file under any folder whose name ends in "tools". The same
            // exclusions apply as in ListFiles, with a cap of 200 applied after sorting.
            var files = Directory.EnumerateFiles(directory, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(file => IsMatch(ToRelativePath(request, file), pattern))
                .Select(file => ToRelativePath(request, file))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .Take(200)
                .ToArray();

            return Task.FromResult(Succeeded(
                request,
                new { files, count = files.Length },
                "File search completed."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }
}

/// <summary>
/// Computes SHA-256 for a UTF-8 file.
/// </summary>
public sealed class GetFileHashTool : FileToolBase
{
    public override string ToolName => "GetFileHash";

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The response has the same hash and line count as ReadFile but no content, so a
            // caller can tell whether a file changed without fetching it.
            var path = ResolvePath(request, GetString(request.Input, "path"));
            if (!File.Exists(path))
            {
                return Task.FromResult(Failed(request, "File was not found."));
            }

            var content = File.ReadAllText(path);
            return Task.FromResult(Succeeded(
                request,
                new { path = ToRelativePath(request, path), hash = ComputeHash(content), lineCount = CountLines(content) },
                "File hash computed."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }
}

/// <summary>
/// Gets a git diff for one file under the working directory.
/// </summary>
public sealed class GetFileDiffTool : FileToolBase
{
    public override string ToolName => "GetFileDiff";

    public override Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var path = ResolvePath(request, GetString(request.Input, "path"));
            // The relative form is computed before the existence check because git is given a path
            // relative to the directory it runs in.
            var relativePath = ToRelativePath(request, path);
            if (!File.Exists(path))
            {
                return Task.FromResult(Failed(request, "File was not found."));
            }

            // Git problems never fail this tool: RunGitDiff returns an empty string, which shows
            // up as hasDiff false, the same as for a file with no changes.
            var diff = RunGitDiff(request.WorkingDirectory, relativePath);
            return Task.FromResult(Succeeded(
                request,
                new { path = relativePath, diff, hasDiff = !string.IsNullOrWhiteSpace(diff) },
                "File diff captured."));
        }
        catch (Exception error)
        {
            return Task.FromResult(Failed(request, error.Message));
        }
    }

    private static string RunGitDiff(string workingDirectory, string relativePath)
    {
        try
        {
            // git runs from the working directory without a shell, with both streams redirected so
            // its output can be captured.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "git",
                    WorkingDirectory = Path.GetFullPath(workingDirectory),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = ProcessTextEncoding.Instance,
                    StandardErrorEncoding = ProcessTextEncoding.Instance,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // "--" ends option parsing so the path is always read as a path, even one beginning
            // with a dash; git diff without revisions compares the working tree with the index, so
            // an untracked or fully staged file gives an empty diff.
            process.StartInfo.ArgumentList.Add("diff");
            process.StartInfo.ArgumentList.Add("--");
            process.StartInfo.ArgumentList.Add(relativePath);

            process.Start();
            var outputTask = process.StandardOutput.ReadToEndAsync();
            // Standard error is drained as well so that git cannot fill that pipe and stall before
            // exiting.
            _ = process.StandardError.ReadToEndAsync();
            // After 3000 ms the process tree is killed and an empty diff is returned; a failed
            // kill, for example when git has just exited, is ignored.
            if (!process.WaitForExit(3000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception)
                {
                }

                return string.Empty;
            }

            // The process has exited by this point, so blocking on the output task only waits for
            // the remaining buffered text.
            return outputTask.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Any failure to start or read from git, for example when it is not installed, is
            // reported as an empty diff.
            return string.Empty;
        }
    }
}
