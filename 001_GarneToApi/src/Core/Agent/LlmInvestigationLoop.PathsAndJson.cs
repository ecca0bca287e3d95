/*
 * Turns tool JSON into short display text, builds redacted observations, canonicalizes and hashes
 * payloads, vets workspace paths, searches and counts file lines, reads typed input values and
 * drives durable compression of the loop's working state. Path handling is a chain:
 * ResolveWorkspaceRoot picks the root, and ResolveWorkspacePath resolves a tool path against it,
 * rejecting anything outside it or refused by the policy service. Compression also runs in order:
 * TryCompressInvestigationStateAsync asks the coordinator whether to compress and then compresses,
 * ApplyCompressionResult rewrites the observation list in place, and PublishCompressionStatusAsync
 * records a timeline event. The context-provider members report no items and never compress.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, GarneTo.Api.Core.Agent.Context.IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Presentation cap for a structured result.
    /// </summary>
    internal static string? DescribeStructuredOutputForDisplay(JsonElement output)
    {
        // Returns the first of "line" or "startLine" that is a JSON number fitting in Int32, else
        // null; {"startLine":12} gives 12, while {"line":"12"} gives null because a string is not
        // read.
        static int? LineOf(JsonElement element)
        {
            foreach (var key in new[] { "line", "startLine" })
            {
                if (element.TryGetProperty(key, out var prop)
                    && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value))
                {
                    return value;
                }
            }

            return null;
        }

        // The arrays are tried in this order, and the first that yields at least one entry wins;
        // if "matches" exists but holds only numbers, no entries are produced and "references" is
        // tried next.
        foreach (var array in new[] { "matches", "references", "symbols", "files" })
        {
            if (output.TryGetProperty(array, out var candidates)
                && candidates.ValueKind == JsonValueKind.Array
                && candidates.GetArrayLength() > 0)
            {
                var entries = new List<string>();
                foreach (var item in candidates.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        entries.Add(item.GetString()!);
                        continue;
                    }

                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    // The path falls back to "relativePath" and stays null when neither key holds
                    // a string.
                    var itemPath = GetOptionalString(item, "path") ?? GetOptionalString(item, "relativePath");
                    // An object with a non-empty "lines" array expands into one entry per object
                    // hit, each anchored to the parent path; when every hit is a non-object, the
                    // item contributes nothing and the name and path branches below are skipped.
                    if (item.TryGetProperty("lines", out var hits)
                        && hits.ValueKind == JsonValueKind.Array
                        && hits.GetArrayLength() > 0)
                    {
                        foreach (var hit in hits.EnumerateArray().Where(h => h.ValueKind == JsonValueKind.Object))
                        {
                            entries.Add(FormatMatchEntry(itemPath, LineOf(hit), GetOptionalString(hit, "text")));
                        }
                        continue;
                    }

                    var itemName = GetOptionalString(item, "name");
                    if (itemName is not null && itemName.Length > 0 && itemPath is null)
                    {
                        var kind = GetOptionalString(item, "kind");
                        var line = LineOf(item);
                        var locationParts = new[] { kind, line is null ? null : $"line {line}" };
                        var location = string.Join(", ", locationParts.Where(part => !string.IsNullOrWhiteSpace(part)));
                        entries.Add(location.Length > 0 ? $"{itemName}  ({location})" : itemName);
                    }
                    else if (itemPath is not null)
                    {
                        // Path-only items show their "text", falling back to "preview".
                        entries.Add(FormatMatchEntry(itemPath, LineOf(item), GetOptionalString(item, "text") ?? GetOptionalString(item, "preview")));
                    }
                }
                if (entries.Count == 0)
                    continue;

                // Output is capped at MaxDisplayedEntries lines plus a count line; with a cap of 3
                // and 5 entries, three entries are shown followed by "… 2 more".
                var shown = entries.Take(MaxDisplayedEntries).ToList();
                if (entries.Count > MaxDisplayedEntries)
                    shown.Add($"… {entries.Count - MaxDisplayedEntries} more");
                return string.Join(Environment.NewLine, shown);
            }
        }

        // Null means no recognised array produced any entry, which lets the caller fall back to
        // another rendering.
        return null;
    }

    private static string DescribeCommandOutputForDisplay(JsonElement output)
    {
        // Keys are tried in this order and the first non-blank string decides the result. That
        // text may itself be JSON: plain text is returned trimmed, a JSON string literal is
        // unwrapped, and an object is described recursively. When no key has text, the result is
        // an empty string rather than the null the structured variant returns.
        foreach (var commandKey in new[] { "stdout", "stderr", "output", "text" })
        {
            var raw = GetOptionalString(output, commandKey);
            if (raw is null || string.IsNullOrWhiteSpace(raw))
                continue;

            JsonElement rawElement;
            try
            {
                using var rawDoc = JsonDocument.Parse(raw);
                // Clone is needed because rawDoc is disposed when this block ends, and the element
                // is read after that.
                rawElement = rawDoc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Text that is not JSON is ordinary command output and is shown as it came, minus
                // trailing whitespace.
                return raw.TrimEnd();
            }

            if (rawElement.ValueKind == JsonValueKind.String)
                return (rawElement.GetString() ?? string.Empty).TrimEnd();

            if (rawElement.ValueKind == JsonValueKind.Object)
            {
                // Recursion unwraps output that was serialized twice: a stdout of
                // {"stdout":"hi\n"} is shown as "hi".
                var nested = DescribeCommandOutputForDisplay(rawElement);
                if (!string.IsNullOrWhiteSpace(nested))
                    return nested;
            }

            // Numbers, arrays and objects whose nested description is blank all fall back to the
            // raw text.
            return raw.TrimEnd();
        }

        return string.Empty;
    }

    /// <summary>
    /// Combines the declared evidence with unverified, file-only leads projected from the recorded findings.
    /// </summary>
    private static List<InvestigationEvidence> EvidenceForCompression(IReadOnlyList<InvestigationEvidence> declaredEvidence, InvestigationState state)
        => declaredEvidence
            .Concat(ProjectReasoningFindings(state))
            .ToList();

    /// <summary>
    /// Builds one unverified lead per finding and supporting source. Only sources that succeeded
    /// and have a path are kept; their ids must be unique, because ToDictionary throws
    /// ArgumentException on a duplicate key.
    /// </summary>
    private static IReadOnlyList<InvestigationEvidence> ProjectReasoningFindings(InvestigationState state)
    {
        var sources = state.EvidenceSources
            .Where(source => source.Succeeded && !string.IsNullOrWhiteSpace(source.Path))
            .ToDictionary(source => source.Id, StringComparer.Ordinal);

        var evidence = new List<InvestigationEvidence>();
        foreach (var finding in state.Findings)
        {
            // Distinct stops a finding that cites the same observation twice from producing two
            // leads, and ids with no kept source are ignored.
            foreach (var sourceId in finding.ObservationIds.Distinct(StringComparer.Ordinal))
            {
                if (!sources.TryGetValue(sourceId, out var source))
                    continue;
                // Only the observation's own metadata may anchor retained evidence.
                evidence.Add(new InvestigationEvidence
                {
                    File = source.Path!,
                    Finding = finding.Claim,
                    Confidence = 0.49,
                    Category = "investigation_lead",
                    IsVerified = false,
                    VerificationNote = "Declared during an interrupted evidence-directed investigation; retained as an unverified lead, not an authorized handoff."
                });
            }
        }

        // Leads are deduplicated on file and claim, keeping the first; two findings with the same
        // claim that point at the same file collapse into one.
        return evidence
            .DistinctBy(item => (item.File, item.Finding))
            .ToArray();
    }

    /// <summary>
    /// True only for a JSON object whose "promptPayloadKind" is the string "control", the field
    /// BuildToolObservation writes. The leading-brace check skips parsing for plain text, and
    /// malformed JSON counts as false.
    /// </summary>
    private static bool IsSteerForTheModel(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation) || !observation.TrimStart().StartsWith('{'))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(observation);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("promptPayloadKind", out var kind)
                && kind.ValueKind == JsonValueKind.String
                && kind.GetString() == "control";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serializes the observation with JsonOptions and then redacts the whole string. Each call
    /// gets a fresh 32-hex-digit observation id from the "N" format, so two identical calls never
    /// produce identical text.
    /// </summary>
    private string BuildToolObservation(string toolName, bool succeeded, string message, object? output = null, string? promptPayloadKind = null, InvestigationToolAttempt? attempt = null)
        => Redact(JsonSerializer.Serialize(new
        {
            tool = toolName,
            succeeded,
            message,
            output,
            attempt,
            promptPayloadKind,
            observationId = Guid.NewGuid().ToString("N")
        }, JsonOptions));

    /// <summary>
    /// Bind a raw payload hash to semantic meaning, independent of JSON member order.
    /// </summary>
    internal static string CanonicalizeJson(JsonElement value)
    {
        // Produces compact JSON with object members sorted by ordinal name at every depth while
        // arrays keep their order; {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
        using var stream = new MemoryStream();
        // Disposing the writer flushes it, so the stream is read only after this using statement
        // ends.
        using (var writer = new Utf8JsonWriter(stream))
            WriteCanonicalJson(writer, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal ordering makes the result independent of culture, and it places
                // uppercase before lowercase, so "Z" sorts before "a".
                foreach (var property in value.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalJson(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                    WriteCanonicalJson(writer, item);
                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null are copied unchanged, so a number keeps its
                // original spelling, such as 1.0 versus 1.
                value.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// A missing or non-array "capturedRequests" gives an empty list, and entries that are not
    /// objects are skipped. Each verdict needs non-blank string "id" and "state" values, which are
    /// trimmed; "note" is optional and kept as is.
    /// </summary>
    private static IReadOnlyList<CapturedRequestVerdict> ReadCapturedRequestVerdicts(JsonElement decision)
    {
        if (!decision.TryGetProperty("capturedRequests", out var values) || values.ValueKind != JsonValueKind.Array)
            return [];

        var verdicts = new List<CapturedRequestVerdict>();
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object)
                continue;

            var id = value.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String
                ? idValue.GetString()
                : null;
            var state = value.TryGetProperty("state", out var stateValue) && stateValue.ValueKind == JsonValueKind.String
                ? stateValue.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(state))
                continue;

            var note = value.TryGetProperty("note", out var noteValue) && noteValue.ValueKind == JsonValueKind.String
                ? noteValue.GetString()
                : null;
            verdicts.Add(new CapturedRequestVerdict(id.Trim(), state.Trim(), note));
        }

        return verdicts;
    }

    private string Redact(string content)
    {
        // Null content is treated as empty. The policy service redacts first, and then two
        // patterns run over its output: tokens that start with "sk-" and carry at least eight more
        // key characters become "[REDACTED]", and key-value pairs such as "Token: 'abc123'" become
        // "Token=[REDACTED]'", keeping the key's spelling, changing the separator to "=" and
        // leaving any closing quote in place.
        var value = _policyControlService.Redact(content ?? string.Empty);
        value = Regex.Replace(value, @"\bsk-[A-Za-z0-9_\-]{8,}\b", "[REDACTED]", RegexOptions.CultureInvariant);
        value = Regex.Replace(value, @"(?i)\b(api[_-]?key|secret|token|password)\s*[:=]\s*['""]?[^'""\s]+", "$1=[REDACTED]", RegexOptions.CultureInvariant);
        return value;
    }

    /// <summary>
    /// Uses the index snapshot's root when it exists on disk, then the request's root when that
    /// exists, and otherwise logs a warning and falls back to the snapshot root.
    /// </summary>
    private string ResolveWorkspaceRoot(LlmInvestigationRequest request)
    {
        var snapshot = _repositoryIndexService.GetSnapshot();
        var snapshotRoot = snapshot.RootPath;

        // The snapshot is the canonical workspace source for every investigation;
        // trust it first so callers that maintain their own notion of the project can never
        // hand the loop a workspace it was not indexed from.
        if (!string.IsNullOrWhiteSpace(snapshotRoot) && Directory.Exists(snapshotRoot))
            return Path.GetFullPath(snapshotRoot);

        if (!string.IsNullOrWhiteSpace(request.WorkspaceRoot))
        {
            var requestRoot = Path.GetFullPath(request.WorkspaceRoot);
            if (Directory.Exists(requestRoot))
                return requestRoot;

            _logger.LogWarning(
                "Request workspace root does not exist on disk. request.WorkspaceRoot={WorkspaceRoot} snapshotRoot={SnapshotRoot}",
                request.WorkspaceRoot,
                snapshotRoot);
        }

        // This fallback can return a snapshot root that does not exist on disk, and it returns an
        // empty string when neither root is set.
        return string.IsNullOrWhiteSpace(snapshotRoot) ? string.Empty : Path.GetFullPath(snapshotRoot);
    }

    /// <summary>
    /// Checks containment first, then the policy service, then existence when mustExist is set.
    /// GetFullPath collapses ".." segments, so "../x" resolves outside the root and is rejected,
    /// and a rooted path is accepted only if it already lies under the root. A blank path throws
    /// InvalidOperationException.
    /// </summary>
    private string ResolveWorkspacePath(string workspaceRoot, string relativePath, bool mustExist)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidOperationException("Path is required.");

        var fullRoot = Path.GetFullPath(workspaceRoot);
        // Both slash styles become the platform separator, so paths from the model resolve the
        // same way on Windows and Unix.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var candidate = Path.IsPathRooted(normalized)
            ? Path.GetFullPath(normalized)
            : Path.GetFullPath(Path.Combine(fullRoot, normalized));

        if (!IsUnderRoot(fullRoot, candidate))
            throw new UnauthorizedAccessException("Tool path is outside the approved workspace root.");

        var decision = _policyControlService.EvaluatePath(candidate);
        if (!decision.Allowed)
            throw new UnauthorizedAccessException(decision.Reason);

        if (mustExist && !File.Exists(candidate) && !Directory.Exists(candidate))
            throw new FileNotFoundException("Path was not found.");

        return candidate;
    }

    private static bool IsUnderRoot(string root, string path)
    {
        // The trailing separator stops sibling prefixes from matching: with root "/w/app",
        // "/w/app2/x" is rejected because it does not start with "/w/app/". The second clause
        // admits the root itself, and both comparisons ignore case.
        var fullRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
               || string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureTrailingSeparator(string value)
        => value.EndsWith(Path.DirectorySeparatorChar) || value.EndsWith(Path.AltDirectorySeparatorChar)
            ? value
            : value + Path.DirectorySeparatorChar;

    /// <summary>
    /// Gives a forward-slash path relative to the root; root "/w" and "/w/src/a.cs" give
    /// "src/a.cs".
    /// </summary>
    private static string ToRelativePath(string workspaceRoot, string absolutePath)
        => Path.GetRelativePath(Path.GetFullPath(workspaceRoot), Path.GetFullPath(absolutePath)).Replace('\\', '/');

    /// <summary>
    /// Null or blank input gives an empty string; any other input is trimmed and its backslashes
    /// become forward slashes.
    /// </summary>
    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim().Replace('\\', '/');

    /// <summary>
    /// Rejects any path with one of these directory segments anywhere inside it, ignoring case;
    /// "C:\repo\bin\x.dll" is normalized to forward slashes and rejected on "/bin/".
    /// </summary>
    private static bool IsAllowedFilePath(string path)
    {
        var normalized = path.Replace('\\', '/');
        return !normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/.git/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/node_modules/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/.vs/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/.investigations/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/.garneto/", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("/.local-run/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exposes IsLikelyTextFile to tests.
    /// </summary>
    internal static bool IsTextFileForTests(string path)
        => IsLikelyTextFile(path);

    private static bool IsLikelyTextFile(string path)
    {
        var extension = Path.GetExtension(path);
        // Listed extensions count as text without touching the disk. The match is case-sensitive,
        // so ".CS" goes through byte sniffing instead.
        bool isText = extension is ".cs" or ".ts" or ".tsx" or ".js" or ".jsx" or ".json" or ".md" or ".txt" or ".yml" or ".yaml" or ".xml" or ".css" or ".html" or ".scss"
            or ".csproj" or ".sln" or ".props" or ".targets" or ".config";
        if (isText)
        {
            return true;
        }

        // Reads up to TextSniffBytes bytes and treats the file as text when none of them is zero;
        // an empty file reads nothing and so counts as text. When the file cannot be read, only an
        // extensionless path is assumed to be text.
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[TextSniffBytes];
            var read = stream.Read(buffer, 0, buffer.Length);
            return Array.IndexOf(buffer, (byte)0, 0, read) < 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.IsNullOrWhiteSpace(extension);
        }
    }

    private static Regex? TryCompileSearchRegex(string pattern)
    {
        // Only a pattern with alternation, a bracket pair, a \b, \d, \w, \s class escape or
        // ".*"/".+" is compiled; "foo|bar" becomes a regex, while "foo.bar" returns null and is
        // searched literally.
        bool looksRegex = pattern.Contains('|', StringComparison.Ordinal)
                          || (pattern.Contains('[', StringComparison.Ordinal) && pattern.Contains(']', StringComparison.Ordinal))
                          || Regex.IsMatch(pattern, @"\\[bdwsWDS]")
                          || pattern.Contains(".*", StringComparison.Ordinal)
                          || pattern.Contains(".+", StringComparison.Ordinal);

        if (!looksRegex)
        {
            return null;
        }

        try
        {
            // The 250 ms timeout limits each match call, and SearchFileLines treats a timeout as
            // no match.
            return new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }
        catch (ArgumentException)
        {
            // An invalid regex also returns null, so the caller falls back to a literal search.
            return null;
        }
    }

    /// <summary>
    /// A lazy iterator: the file is read line by line only as results are enumerated, so I/O errors
    /// surface during enumeration. Line numbers start at 1, and both modes ignore case. Each hit
    /// has the {line, text} shape that DescribeStructuredOutputForDisplay reads from a "lines"
    /// array.
    /// </summary>
    private static IEnumerable<object> SearchFileLines(string path, string pattern)
    {
        var regex = TryCompileSearchRegex(pattern);
        int lineNumber = 0;
        foreach (var line in File.ReadLines(path))
        {
            lineNumber++;
            bool matched = false;
            if (regex is null)
            {
                matched = line.Contains(pattern, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                try
                {
                    matched = regex.IsMatch(line);
                }
                catch (RegexMatchTimeoutException)
                {
                    matched = false;
                }
            }

            if (matched)
            {
                var trimmed = line.Trim();
                // Long lines are cut to 240 characters plus "...", so a shown text is at most 243
                // characters.
                if (trimmed.Length > 240)
                {
                    trimmed = trimmed[..240] + "...";
                }

                yield return new { line = lineNumber, text = trimmed };
            }
        }
    }

    /// <summary>
    /// Returns input.objectName.propertyName only when both levels are objects and the leaf is a
    /// string; otherwise it returns null.
    /// </summary>
    private static string? GetNestedString(JsonElement input, string objectName, string propertyName)
    {
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty(objectName, out var obj)
            || obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
            return null;

        return value.GetString();
    }

    /// <summary>
    /// A JSON null or a non-string value counts as missing: it throws when required and gives an
    /// empty string when optional.
    /// </summary>
    private static string GetString(JsonElement input, string propertyName, bool required = true)
    {
        if (input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? string.Empty;
        }

        if (required)
            throw new InvalidOperationException($"Input property '{propertyName}' is required.");

        return string.Empty;
    }

    /// <summary>
    /// Only real JSON booleans are read; the string "true" or the number 1 gives defaultValue.
    /// </summary>
    private static bool GetBoolean(JsonElement input, string propertyName, bool defaultValue = false)
        => input.ValueKind == JsonValueKind.Object
           && input.TryGetProperty(propertyName, out var value)
           && value.ValueKind is JsonValueKind.True or JsonValueKind.False
               ? value.GetBoolean()
               : defaultValue;

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string that parses as an int, so "42" and 42
    /// both give 42, while 4.5 and "abc" give defaultValue.
    /// </summary>
    private static int GetInt(JsonElement input, string propertyName, int defaultValue)
    {
        if (input.ValueKind != JsonValueKind.Object || !input.TryGetProperty(propertyName, out var value))
            return defaultValue;

        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed)
               || value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out parsed)
            ? parsed
            : defaultValue;
    }

    /// <summary>
    /// Counts lines without a phantom empty line after a final newline: "a\nb\n" gives 2, "a\n\n"
    /// gives 2 and "" gives 0.
    /// </summary>
    internal static int CountAddressableLinesForTest(string content)
        => TrimPhantomFinalLine(content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')).Length;

    /// <summary>
    /// Drops exactly one trailing empty element; a single empty element becomes an empty array.
    /// </summary>
    private static string[] TrimPhantomFinalLine(string[] lines)
    {
        if (lines.Length == 0)
        {
            return lines;
        }

        if (lines.Length == 1)
        {
            return lines[0].Length == 0 ? [] : lines;
        }

        return lines[^1].Length == 0 ? lines[..^1] : lines;
    }

    /// <summary>
    /// Ensure read wasn't truncated by removing the last potentially incomplete line.
    /// </summary>
    private static string TrimToLastCompleteLine(string content)
    {
        // Drops everything after the last "\n" along with that newline: "a\nb" gives "a" and
        // "a\nb\n" gives "a\nb". Content with no newline, or whose only newline is at index 0, is
        // returned unchanged, and a "\r" before the cut point is kept.
        var lastNewlineIndex = content.LastIndexOf('\n');
        if (lastNewlineIndex <= 0)
        {
            return content;
        }

        // Remove the last potentially incomplete line
        return content.Substring(0, lastNewlineIndex);
    }

    private static int CountLines(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        // CRLF, lone CR and LF all count as breaks, and a trailing break adds an empty line, so
        // "a\nb\n" counts 3 here, while CountAddressableLinesForTest gives 2.
        return content.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Length;
    }

    /// <summary>
    /// Gives 64 uppercase hex digits of the SHA-256 of the UTF-8 comparable text, so a file saved
    /// with CRLF and a BOM hashes the same as its LF form.
    /// </summary>
    private static string HashText(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(ComparableText(value))));

    /// <summary>
    /// Fingerprint the text the write operation compares, independent of the host's line-ending
    /// configuration. Git's CRLF conversion otherwise invalidates every hash built from the model's LF.
    /// </summary>
    private static string ComparableText(string text)
        => text.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// Returns null for a blank path, a missing file, or an I/O or access error, so callers can
    /// treat "no hash" as "cannot compare".
    /// </summary>
    private static string? TryHashWorkspaceFile(string workspaceRoot, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;

        try
        {
            var path = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath));
            return File.Exists(path) ? HashText(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// As a context provider this class contributes nothing: no tokens, no items, and TryCompress
    /// always returns false with an empty list.
    /// </summary>
    public GarneTo.Api.Core.Agent.Context.ContextCategory Category => GarneTo.Api.Core.Agent.Context.ContextCategory.Investigation;
    public string ProviderName => nameof(LlmInvestigationLoop);

    public int GetEstimatedTokens() => 0;

    public System.Collections.Generic.IReadOnlyList<GarneTo.Api.Core.Agent.Context.ContextItem> GetItems()
        => Array.Empty<GarneTo.Api.Core.Agent.Context.ContextItem>();

    public bool TryCompress(int targetTokens, out System.Collections.Generic.IReadOnlyList<GarneTo.Api.Core.Agent.Context.ContextItem> compressed)
    {
        compressed = Array.Empty<GarneTo.Api.Core.Agent.Context.ContextItem>();
        return false;
    }

    /// <summary>
    /// The result can be three characters longer than maxChars because of the appended "...".
    /// </summary>
    private static string TruncateObservation(string observation, int maxChars)
        => observation.Length <= maxChars
            ? observation
            : observation[..maxChars] + "...";

    /// <summary>
    /// Attempt to compress the investigation state to free up budget using the durable compression pipeline.
    /// </summary>
    private async Task<GarneTo.Api.Core.Agent.Compression.CompressionResult?> TryCompressInvestigationStateAsync(
        LlmInvestigationRequest request,
        string workspaceRoot,
        List<string> observations,
        List<InvestigationEvidence> evidence,
        List<InvestigationHypothesis> hypotheses,
        HashSet<string> visitedPaths,
        string frontierSummary,
        string compactExecutionSummary,
        CompressionTrigger trigger,
        int iterationCount,
        int estimatedTokenCount,
        int requestBudgetThreshold,
        CancellationToken cancellationToken)
    {
        // Sub-investigations and loops without a coordinator never compress. Null is returned for
        // "not needed" and for failure alike, so only the logs tell them apart.
        if (_compressionCoordinator is null || request.SubInvestigation is not null)
            return null;

        try
        {
            // Build evaluation context
            var evalCtx = new CompressionEvaluationContext
            {
                TaskId = request.TaskId,
                SessionId = request.SessionId ?? string.Empty,
                IterationCount = iterationCount,
                ObservationCount = observations.Count,
                EstimatedTokenCount = estimatedTokenCount,
                RequestBudgetThreshold = requestBudgetThreshold,
                IsPhaseCompletion = trigger == CompressionTrigger.PhaseCompletion,
                Trigger = trigger,
                ContextWindowTokens = _modelTokenLimits.GetContextWindowTokens(null),
                CurrentCompressionState = "none",
                EvidenceCount = evidence.Count,
                HypothesisCount = hypotheses.Count
            };

            // Evaluate whether compression should occur
            var decision = await _compressionCoordinator.EvaluateAsync(evalCtx, cancellationToken);

            if (!decision.ShouldCompress)
            {
                return null; // No compression needed
            }

            // Build compression request
            var compressionReq = new CompressionRequest
            {
                TaskId = request.TaskId,
                SessionId = request.SessionId ?? string.Empty,
                WorkspaceRoot = workspaceRoot,
                Objective = request.Objective,
                Observations = observations.ToArray(),
                Evidence = evidence.ToArray(),
                Hypotheses = hypotheses.ToArray(),
                VisitedPaths = visitedPaths.ToArray(),
                UnresolvedCoverageAreas = [],
                FrontierSummary = frontierSummary,
                CompactExecutionSummary = compactExecutionSummary,
                Trigger = decision.Trigger
            };

            // Execute compression
            var result = await _compressionCoordinator.CompressAsync(compressionReq, cancellationToken);

            // Only a successful result with a checkpoint is logged, but every result, failed ones
            // included, is returned for the caller to inspect.
            if (result.Success && result.CheckpointId is not null)
            {
                _logger.LogInformation(
                    "Durable compression completed. taskId={TaskId} checkpointId={CheckpointId} findings={FindingCount} archived={ArchivedCount} trigger={Trigger}",
                    request.TaskId,
                    result.CheckpointId,
                    result.DistilledFindingCount,
                    result.ArchivedObservationCount,
                    decision.Trigger);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and turned into null, so compression
            // never ends the investigation.
            _logger.LogWarning(
                ex,
                "Durable compression failed. taskId={TaskId} trigger={Trigger}",
                request.TaskId,
                trigger);
            return null;
        }
    }

    /// <summary>
    /// Apply the results of a durable compression to the working observations.
    /// </summary>
    private void ApplyCompressionResult(GarneTo.Api.Core.Agent.Compression.CompressionResult result, List<string> observations)
    {
        // Mutates the caller's list in place, and only when the distilled knowledge is non-empty.
        // Protected observations survive, every other observation is dropped, and a "[Compressed]
        // " summary is appended when one exists.
        if (result is null || !result.Success)
            return;

        // Persist the compacted working context, not only an extractive promise that a checkpoint exists.
        if (result.DistilledKnowledge is not null && !result.DistilledKnowledge.IsEmpty)
        {
            var compressedSummary = result.DistilledKnowledge.WorkingSummary;
            // Protected observations are taken before Clear because they are computed from the
            // same list that Clear empties.
            var protectedObservations = InvestigationPromptPayload.Separate(observations).ProtectedObservations;
            observations.Clear();
            observations.AddRange(protectedObservations);

            // Add compressed knowledge as a special observation for continuity.
            if (!string.IsNullOrWhiteSpace(compressedSummary))
            {
                observations.Add($"[Compressed] {compressedSummary}");
            }

            _logger.LogInformation(
                "Applied compression result: working set reduced to {ObservationCount} observation(s). Archived {ArchivedCount} raw observations.",
                observations.Count,
                result.ArchivedObservationCount);
        }
    }

    /// <summary>
    /// Publish compression status to the timeline so UI can display compression progress.
    /// </summary>
    private void PublishCompressionStatusAsync(GarneTo.Api.Core.Agent.Compression.CompressionResult result, GarneTo.Api.Core.Agent.Compression.CompressionTrigger trigger, string taskId)
    {
        // Records the event synchronously with Running status; a null or failed result records
        // nothing.
        if (result is null || !result.Success)
            return;

        // Emit timeline event for compression completion
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "compression",
            Type = AgentTimelineEventType.Observation,
            Status = AgentTimelineStatus.Running,
            Title = "Context Compression",
            Message = $"Distilled {result.DistilledFindingCount} finding(s), archived {result.ArchivedObservationCount} observation(s). Trigger: {trigger}."
        });
    }

}
