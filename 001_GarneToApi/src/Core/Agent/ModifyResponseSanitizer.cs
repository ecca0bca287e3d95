/*
 * Checks a model's JSON modify reply without calling a model. Sanitize walks the root properties:
 * it rejects string fields that look like whole-file dumps and notes any names outside the allowed
 * set. It then requires an edits array and validates each edit through ValidateEdit, collecting
 * every error instead of stopping at the first. Size, fence and placeholder tests are delegated to
 * ModifyEditContentPolicy. The result carries a validity flag and the payload, rebuilt without
 * unexpected root keys when any exist. When the edits array is empty, it also records whether the
 * model said the task was already satisfied, and why.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Pure security validation and sanitization for structured modify responses. Does not make LLM calls.
/// Trims unexpected top-level properties; rejects full-file content fields and invalid edits.
/// </summary>
public sealed class ModifyResponseSanitizer : IModifyResponseSanitizer
{
    /// <summary>
    /// These are the root keys TrimToEdits keeps; matching ignores case, so "Edits" is kept too.
    /// </summary>
    private static readonly HashSet<string> AllowedRootProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "edits",
        "no_change_reason",
    };

    /// <summary>
    /// These are the keys an edit may carry; any other key is reported as an error, not trimmed.
    /// </summary>
    private static readonly HashSet<string> AllowedEditProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "targetPath",
        "search",
        "replace",
    };

    /// <summary>
    /// Targets with these extensions may contain markdown fences and oversized replace text, but
    /// they still face the placeholder check.
    /// </summary>
    private static readonly HashSet<string> DocumentationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md",
        ".markdown",
        ".mdx",
        ".rst",
        ".txt",
        ".adoc",
    };

    /// <summary>
    /// Validates modify JSON for search/replace safety and trims disallowed top-level keys.
    /// </summary>
    public ModifyResponseSanitizationResult Sanitize(
        JsonElement payload,
        bool isNewFile = false,
        Func<string, bool>? isNewFileTarget = null)
    {
        List<string> errors = [];
        // A non-object payload fails at once, and the original element is returned unchanged.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            errors.Add("Modify response must be a JSON object.");
            return new ModifyResponseSanitizationResult(false, payload, errors);
        }

        var unexpectedProperties = new List<string>();
        foreach (var property in payload.EnumerateObject())
        {
            // A flagged property is skipped, so it is not also listed for trimming; its error
            // already makes the result invalid.
            if (LooksLikeFullFilePayloadProperty(property.Name, property.Value))
            {
                errors.Add($"Modify response property '{property.Name}' appears to contain full file content.");
                continue;
            }

            if (!AllowedRootProperties.Contains(property.Name))
            {
                unexpectedProperties.Add(property.Name);
            }
        }

        // A missing or non-array edits value returns early. Root-level errors gathered so far are
        // still reported, but no edit is checked.
        if (!payload.TryGetProperty("edits", out var editsElement))
        {
            errors.Add("Modify response must include an edits array.");
            return new ModifyResponseSanitizationResult(false, payload, errors);
        }

        if (editsElement.ValueKind != JsonValueKind.Array)
        {
            errors.Add("Modify response edits must be an array.");
            return new ModifyResponseSanitizationResult(false, payload, errors);
        }

        var editIndex = 0;
        foreach (var edit in editsElement.EnumerateArray())
        {
            // The index is incremented before validation, so messages number edits from 1; after
            // the loop it equals the edit count.
            editIndex++;
            errors.AddRange(ValidateEdit(edit, editIndex, isNewFile, isNewFileTarget));
        }

        // An empty edits array is an error, yet the result still records that no edits were
        // declared, so the caller can read the stated reason.
        var declaredNoEdits = editIndex == 0;
        if (declaredNoEdits)
        {
            errors.Add("Modify response edits array must not be empty.");
        }

        // The payload is rebuilt only when a disallowed root key exists; otherwise the same
        // element is returned.
        var output = unexpectedProperties.Count == 0
            ? payload
            : TrimToEdits(payload);

        // The no-edit fields read the original payload, not the trimmed output, so
        // action_rationale and current_understanding stay readable even though TrimToEdits drops
        // them.
        return new ModifyResponseSanitizationResult(errors.Count == 0, output, errors)
        {
            DeclaredNoEdits = declaredNoEdits,
            DeclaredAlreadySatisfied = declaredNoEdits && ReadsAlreadySatisfied(payload),
            NoEditsReason = declaredNoEdits ? ReadStatedReason(payload) : null,
        };
    }

    /// <summary>
    /// True when the model declared the task already satisfied.
    /// </summary>
    private static bool ReadsAlreadySatisfied(JsonElement payload)
    {
        if (payload.TryGetProperty("no_change_reason", out var reason) && reason.ValueKind == JsonValueKind.String)
        {
            // Only already_satisfied counts, ignoring case and surrounding space; any other
            // reason, or a non-string value, gives false.
            return string.Equals(reason.GetString()?.Trim(), "already_satisfied", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// The model's own account of why nothing would change, if it gave one.
    /// </summary>
    private static string? ReadStatedReason(JsonElement payload)
    {
        // action_rationale is preferred; current_understanding is used only when the first is
        // absent, non-string or blank.
        foreach (var field in new[] { "action_rationale", "current_understanding" })
        {
            if (payload.TryGetProperty(field, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the root payload with only the allowed top-level properties.
    /// </summary>
    private static JsonElement TrimToEdits(JsonElement payload)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, which flushes its buffered output into
        // the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in payload.EnumerateObject())
            {
                if (AllowedRootProperties.Contains(property.Name))
                {
                    property.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
        }

        // The parsed document is disposed when the method returns, so the root is cloned to give
        // an element that outlives it.
        using var trimmed = JsonDocument.Parse(stream.ToArray());
        return trimmed.RootElement.Clone();
    }

    private static IEnumerable<string> ValidateEdit(
        JsonElement edit,
        int editIndex,
        bool isNewFile = false,
        Func<string, bool>? isNewFileTarget = null)
    {
        List<string> errors = [];
        // A non-object edit yields a single error and skips all field checks.
        if (edit.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"Modify response edit {editIndex} must be an object.");
            return errors;
        }

        foreach (var property in edit.EnumerateObject())
        {
            // Each unsupported key adds its own error, and the remaining checks still run.
            if (!AllowedEditProperties.Contains(property.Name))
            {
                errors.Add($"Modify response edit {editIndex} contains unsupported property '{property.Name}'.");
            }
        }

        var hasTargetPath = edit.TryGetProperty("targetPath", out var targetPathElement)
                            && targetPathElement.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(targetPathElement.GetString());
        if (!hasTargetPath)
        {
            errors.Add($"Modify response edit {editIndex} must include targetPath.");
        }

        // When supplied, the per-target callback overrides the run-wide isNewFile flag for each
        // edit individually; without a valid targetPath, the flag is used as passed.
        var editIsNewFile = isNewFile;
        if (hasTargetPath && isNewFileTarget is not null)
        {
            editIsNewFile = isNewFileTarget(targetPathElement.GetString()!);
        }

        if (!edit.TryGetProperty("search", out var searchElement) || searchElement.ValueKind != JsonValueKind.String)
        {
            errors.Add($"Modify response edit {editIndex} must include search.");
        }
        else
        {
            var search = searchElement.GetString() ?? string.Empty;
            // An empty search is only accepted for a file that does not exist yet.
            if (string.IsNullOrWhiteSpace(search))
            {
                if (!editIsNewFile)
                {
                    errors.Add($"Modify response edit {editIndex} search must not be empty.");
                }
            }
            else
            {
                if (ContainsMarkdownFence(search))
                {
                    errors.Add($"Modify response edit {editIndex} search must not contain markdown fences.");
                }

                if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(search))
                {
                    errors.Add($"Modify response edit {editIndex} search must not contain placeholder abbreviations such as // ... or ... .");
                }

                if (LooksLikeOversizedPatchContent(search))
                {
                    errors.Add($"Modify response edit {editIndex} search exceeds the current patch size limit and appears to contain full-file or overbroad content.");
                }
            }
        }

        if (!edit.TryGetProperty("replace", out var replaceElement) || replaceElement.ValueKind != JsonValueKind.String)
        {
            // A missing or non-string replace ends validation of this edit and returns the errors
            // gathered so far.
            errors.Add($"Modify response edit {editIndex} must include replace.");
            return errors;
        }

        var replace = replaceElement.GetString() ?? string.Empty;
        // Documentation targets skip the fence and size checks for replace text, but not for
        // search text.
        var isDocumentationTarget = hasTargetPath && IsDocumentationTarget(targetPathElement.GetString());
        if (!isDocumentationTarget && ContainsMarkdownFence(replace))
        {
            errors.Add($"Modify response edit {editIndex} replace must not contain markdown fences.");
        }

        if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(replace))
        {
            errors.Add($"Modify response edit {editIndex} replace must not contain placeholder abbreviations such as // ... or ... .");
        }

        if (!isDocumentationTarget && LooksLikeOversizedPatchContent(replace))
        {
            errors.Add($"Modify response edit {editIndex} replace exceeds the current patch size limit and appears to contain full-file or overbroad content.");
        }

        return errors;
    }

    private static bool IsDocumentationTarget(string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return false;
        }

        // Example: "docs/guide.MD" matches by extension, ignoring case. "docs\\README" has no
        // extension and a file name starting with README, so it counts as documentation.
        // "README.old" has the extension .old, so it does not.
        var extension = Path.GetExtension(targetPath);
        if (!string.IsNullOrEmpty(extension) && DocumentationExtensions.Contains(extension))
        {
            return true;
        }

        var fileName = Path.GetFileName(targetPath.Replace('\\', '/'));
        return string.IsNullOrEmpty(extension)
            && fileName.StartsWith("README", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeFullFilePayloadProperty(string propertyName, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // Only string values whose names contain one of these keywords are size-checked. A long
        // "explanation" string is never flagged, while an "updated_file" holding an oversized body
        // would be.
        if (!propertyName.Contains("content", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("code", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("file", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("updated", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("replacement", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return LooksLikeOversizedPatchContent(value.GetString() ?? string.Empty);
    }

    private static bool LooksLikeOversizedPatchContent(string content)
    {
        return ModifyEditContentPolicy.LooksLikeOversizedPatchContent(content);
    }

    private static bool ContainsMarkdownFence(string content)
    {
        return ModifyEditContentPolicy.ContainsMarkdownFence(content);
    }
}
