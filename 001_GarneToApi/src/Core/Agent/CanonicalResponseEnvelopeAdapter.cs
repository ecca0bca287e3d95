/*
 * Turns an agent response or a stream event into a canonical envelope holding a mode, a status,
 * typed blocks, artifacts and debug details. FromAgentResponse resolves the mode first, then
 * decides once whether the content looks like a raw JSON payload. That single flag steers both
 * BuildBlocks, which drops or replaces the raw text, and BuildDetails, which records a truncated
 * preview in its place. JSON content is read through TryParseJsonObject, whose result feeds mode
 * detection, tutorial detection and block extraction alike, while plain text in direct_answer mode
 * goes through a line-based markdown parser. FromStreamEvent reuses an envelope already attached
 * to the response, builds one from the response, or wraps a bare task update as a note.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Adapts the existing AgentResponse / AgentStreamEvent (which may already carry a
/// <see cref="CanonicalResponseEnvelope"/>) into the canonical envelope, BUT
/// also performs defensive normalization: a JSON-shaped Content string is
/// re-parsed into structured blocks instead of being emitted verbatim.
///
///   - JSON shape NEVER leaves this process as raw blocks.
///     JSON-shaped content is replaced with the parsed structured blocks
///     (or a safe note when parsing fails).
///   - Unknown structured modes fall back to well-known modes so finalization
///     and rendering only ever see well-known modes.
/// </summary>
public static class CanonicalResponseEnvelopeAdapter
{
    /// <summary>
    /// Mode is resolved before blocks because BuildBlocks picks its diff, markdown or plain path by
    /// mode. The suppression flag is computed once here so that blocks and debug details agree on
    /// whether the raw text was hidden. A blank or null requestId gets a fresh 32-hex-digit GUID;
    /// otherwise the trimmed id is kept.
    /// </summary>
    public static CanonicalResponseEnvelope FromAgentResponse(AgentResponse response, string? requestId = null)
    {
        var mode = ResolveMode(response);
        // Status only separates error responses; every other type, including
        // plan_execution_failed, is reported as completed.
        var status = string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase) ? "failed" : "completed";
        var suppressRawStructuredPayload = ShouldSuppressRawStructuredPayload(response.Content);

        return new CanonicalResponseEnvelope
        {
            RequestId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("N") : requestId.Trim(),
            Mode = mode,
            Status = status,
            Blocks = BuildBlocks(response, mode, suppressRawStructuredPayload),
            Artifacts = BuildArtifacts(response),
            Details = BuildDetails(response, suppressRawStructuredPayload)
        };
    }

    /// <summary>
    /// An event that carries a full response reuses its canonical envelope when one is attached;
    /// otherwise the response is adapted, with the event's task id as the request id.
    /// </summary>
    public static CanonicalResponseEnvelope FromStreamEvent(AgentStreamEvent streamEvent)
    {
        if (streamEvent.Response is not null)
        {
            // Only a null TaskId is replaced here; a blank one is replaced later inside
            // FromAgentResponse.
            var taskId = streamEvent.TaskId ?? Guid.NewGuid().ToString("N");
            return streamEvent.Response.Canonical ?? FromAgentResponse(streamEvent.Response, taskId);
        }

        // An event without a response is a progress update: the mode is fixed to task_update, and
        // the message, if not blank, becomes a single note block.
        var taskMessage = streamEvent.Message;
        return new CanonicalResponseEnvelope
        {
            RequestId = streamEvent.TaskId ?? Guid.NewGuid().ToString("N"),
            Mode = "task_update",
            Status = NormalizeTaskStatus(streamEvent.TaskStatus),
            Blocks = string.IsNullOrWhiteSpace(taskMessage)
                ? Array.Empty<CanonicalResponseBlock>()
                : new[]
                {
                    new CanonicalResponseBlock
                    {
                        Type = "note",
                        Text = taskMessage
                    }
                },
            Artifacts = new CanonicalResponseArtifacts(),
            Details = new CanonicalResponseDetails
            {
                Rationale = streamEvent.Rationale
            }
        };
    }

    /// <summary>
    /// Checks run in a fixed precedence and the first match wins: error, explicit review, diff-like
    /// responses, plan, plan execution, a mode named inside JSON content, JSON with code examples,
    /// and finally direct_answer. For example, a "modify" response that also requires explicit
    /// review resolves to approval, not diff_review.
    /// </summary>
    private static string ResolveMode(AgentResponse response)
    {
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return "error";
        }

        if (response.RequiresExplicitReview)
        {
            return "approval";
        }

        // A non-blank diff forces diff_review whatever the type, unless error or approval already
        // matched.
        if (!string.IsNullOrWhiteSpace(response.Diff)
            || string.Equals(response.Type, "modify", StringComparison.OrdinalIgnoreCase)
            || string.Equals(response.Type, "partial_update", StringComparison.OrdinalIgnoreCase))
        {
            return "diff_review";
        }

        if (string.Equals(response.Type, "plan", StringComparison.OrdinalIgnoreCase))
        {
            return "plan";
        }

        if (string.Equals(response.Type, "plan_execution", StringComparison.OrdinalIgnoreCase)
            || string.Equals(response.Type, "plan_execution_partial", StringComparison.OrdinalIgnoreCase)
            || string.Equals(response.Type, "plan_execution_failed", StringComparison.OrdinalIgnoreCase))
        {
            return "summary";
        }

        // This is reached only for other types. The content must be a JSON object whose "mode" is
        // one of the eight known names, so an unknown name falls through to the tutorial check and
        // then the default.
        if (TryGetStructuredMode(response.Content, out var mode))
        {
            return mode;
        }

        if (TryDetectTutorialContent(response.Content))
        {
            return "tutorial";
        }

        return "direct_answer";
    }

    /// <summary>
    /// Structured blocks from JSON content take precedence over every other path, even in error or
    /// diff modes. An empty "blocks" array still returns true but with zero blocks, so the Count
    /// check sends it on to the paths below.
    /// </summary>
    private static IReadOnlyList<CanonicalResponseBlock> BuildBlocks(AgentResponse response, string mode, bool suppressRawStructuredPayload)
    {
        if (TryGetStructuredBlocks(response.Content, out var blocks) && blocks.Count > 0)
        {
            return blocks;
        }

        // With a diff present the mode can only be error, approval or diff_review. An error
        // response that carries a diff therefore skips this branch, and its diff reaches the
        // client only through the diff artifact.
        if (!string.IsNullOrWhiteSpace(response.Diff)
            && (string.Equals(mode, "diff_review", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "approval", StringComparison.OrdinalIgnoreCase)))
        {
            var diffBlocks = new List<CanonicalResponseBlock>();
            // Here raw JSON-shaped content is dropped rather than replaced by a note, so a
            // suppressed diff response yields only the diff block.
            if (!string.IsNullOrWhiteSpace(response.Content) && !suppressRawStructuredPayload)
            {
                diffBlocks.Add(new CanonicalResponseBlock
                {
                    Type = string.Equals(mode, "approval", StringComparison.OrdinalIgnoreCase) ? "note" : "paragraph",
                    Text = response.Content
                });
            }

            diffBlocks.Add(new CanonicalResponseBlock
            {
                Type = "code",
                Language = "diff",
                Text = response.Diff,
                Title = "Diff preview"
            });
            return diffBlocks;
        }

        if (string.IsNullOrWhiteSpace(response.Content))
        {
            return Array.Empty<CanonicalResponseBlock>();
        }

        // Content that starts with { or [ but produced no structured blocks is replaced by a fixed
        // note. This covers an array, a malformed object, or an object without usable blocks or
        // code examples. Its text survives only in the debug preview.
        if (suppressRawStructuredPayload)
        {
            return new[]
            {
                new CanonicalResponseBlock
                {
                    Type = "note",
                    Text = "I generated a structured response, but it could not be formatted cleanly."
                }
            };
        }

        // In direct_answer mode, try to parse markdown structure (headings,
        // lists, code fences) into proper canonical blocks instead of dumping
        // all the text as a single block.
        if (string.Equals(mode, "direct_answer", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mode, "error", StringComparison.OrdinalIgnoreCase))
        {
            var parsedBlocks = TryParseMarkdownBlocks(response.Content);
            if (parsedBlocks.Count > 0)
            {
                return parsedBlocks;
            }
        }

        // This is the fallback for tutorial, plan, summary and similar modes, and for an empty
        // markdown result. The whole content becomes one block: a note in error mode and a
        // paragraph otherwise.
        return new[]
        {
            new CanonicalResponseBlock
            {
                Type = string.Equals(mode, "error", StringComparison.OrdinalIgnoreCase) ? "note" : "paragraph",
                Text = response.Content
            }
        };
    }

    /// <summary>
    /// Plan, diff and approval artifacts are null when they do not apply, while the summary is
    /// always present.
    /// </summary>
    private static CanonicalResponseArtifacts BuildArtifacts(AgentResponse response)
    {
        // A non-null Steps wins over Plan even when it is empty; only an empty result leaves the
        // plan artifact null.
        var planSteps = (response.Steps ?? response.Plan ?? Array.Empty<PlanStep>())
            .Select(step => new CanonicalPlanStepArtifact
            {
                Plan = step.Plan,
                Prompt = step.Prompt,
                Description = step.Description,
                TargetPath = step.TargetPath,
                Action = step.Action,
                Context = step.Context
            })
            .ToArray();

        var planArtifact = planSteps.Length == 0
            ? null
            : new CanonicalPlanArtifact
            {
                Steps = planSteps
            };

        // Files is attached only alongside a non-blank diff, so a response that lists files but
        // has no diff produces no diff artifact.
        var diffArtifact = string.IsNullOrWhiteSpace(response.Diff)
            ? null
            : new CanonicalDiffArtifact
            {
                Diff = response.Diff,
                Files = response.Files
            };

        CanonicalApprovalArtifact? approval = null;
        if (response.RequiresExplicitReview)
        {
            approval = new CanonicalApprovalArtifact
            {
                Required = true,
                Reason = "manual_approval_required"
            };
        }

        // Retries is clamped at zero, so a RetryCount of -1 reports 0. Build and test statuses map
        // a missing result to not_run, and otherwise to passed or failed by Success.
        var summary = new CanonicalSummaryArtifact
        {
            FilesChanged = response.Files.Count,
            Retries = Math.Max(0, response.Metadata.RetryCount),
            BuildStatus = response.Validation is null
                ? "not_run"
                : (response.Validation.Success ? "passed" : "failed"),
            TestStatus = response.Tests is null
                ? "not_run"
                : (response.Tests.Success ? "passed" : "failed")
        };

        return new CanonicalResponseArtifacts
        {
            Plan = planArtifact,
            Diff = diffArtifact,
            Approval = approval,
            Summary = summary
        };
    }

    private static CanonicalResponseDetails BuildDetails(AgentResponse response, bool suppressRawStructuredPayload)
    {
        // Each audit entry becomes one line with a universal sortable timestamp, its event type
        // and its summary. Only the first 30 entries are kept, in their existing order.
        var logs = response.AuditTrail
            .Select(entry => $"{entry.Timestamp:u} {entry.EventType}: {entry.Summary}")
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(30)
            .ToArray();

        // Keys compare case-insensitively. Confidence is formatted with three decimals in the
        // invariant culture, so 0.87654 becomes "0.877" whatever the server locale; a null
        // resolved task type is stored as an empty string.
        var debug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = response.Type,
            ["resolvedTaskType"] = response.ResolvedTaskType?.ToString() ?? string.Empty,
            ["confidence"] = response.Confidence.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            ["retryCount"] = response.Metadata.RetryCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        // These two entries keep the hidden payload inspectable, since the blocks no longer carry
        // it.
        if (suppressRawStructuredPayload)
        {
            debug["rawPayloadSuppressed"] = "true";
            debug["rawPayloadPreview"] = CreateDebugPreview(response.Content);
        }

        return new CanonicalResponseDetails
        {
            Logs = logs,
            Debug = debug,
            Rationale = response.Rationale
        };
    }

    /// <summary>
    /// True for any non-blank text whose trimmed form begins with { or [, valid JSON or not. Prose
    /// that happens to start with a brace is therefore treated as a raw payload too.
    /// </summary>
    private static bool ShouldSuppressRawStructuredPayload(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var trimmed = content.Trim();
        return trimmed.StartsWith("{", StringComparison.Ordinal)
               || trimmed.StartsWith("[", StringComparison.Ordinal);
    }

    /// <summary>
    /// Caps the preview at 2000 characters: a 2500-character payload keeps its first 2000 and gains
    /// the " ... (truncated)" marker.
    /// </summary>
    private static string CreateDebugPreview(string? content)
    {
        var text = (content ?? string.Empty).Trim();
        if (text.Length <= 2000)
        {
            return text;
        }

        return text[..2000] + " ... (truncated)";
    }

    /// <summary>
    /// The mode value is trimmed and lowercased before matching, so " Plan " maps to plan. Any
    /// other value leaves mode empty and the method returns false.
    /// </summary>
    private static bool TryGetStructuredMode(string? content, out string mode)
    {
        mode = string.Empty;
        if (!TryParseJsonObject(content, out var element))
        {
            return false;
        }

        if (!element.TryGetProperty("mode", out var modeElement)
            || modeElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var value = modeElement.GetString()?.Trim().ToLowerInvariant();
        mode = value switch
        {
            "direct_answer" => "direct_answer",
            "tutorial" => "tutorial",
            "task_update" => "task_update",
            "plan" => "plan",
            "diff_review" => "diff_review",
            "approval" => "approval",
            "summary" => "summary",
            "error" => "error",
            _ => string.Empty
        };

        return !string.IsNullOrWhiteSpace(mode);
    }

    /// <summary>
    /// Reads blocks from a JSON object in one of two shapes. A "blocks" array wins over
    /// "code_examples" when both are present.
    /// </summary>
    private static bool TryGetStructuredBlocks(string? content, out IReadOnlyList<CanonicalResponseBlock> blocks)
    {
        blocks = Array.Empty<CanonicalResponseBlock>();
        if (!TryParseJsonObject(content, out var element))
        {
            return false;
        }

        if (element.TryGetProperty("blocks", out var blocksElement)
            && blocksElement.ValueKind == JsonValueKind.Array)
        {
            var parsed = new List<CanonicalResponseBlock>();
            foreach (var block in blocksElement.EnumerateArray())
            {
                // Entries that are not objects are skipped without error.
                if (block.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A missing, non-string or blank type defaults to paragraph.
                var type = block.TryGetProperty("type", out var typeElement)
                           && typeElement.ValueKind == JsonValueKind.String
                    ? typeElement.GetString() ?? "paragraph"
                    : "paragraph";

                // Text falls back to a "content" property when "text" is missing or not a string.
                var text =
                    block.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                        ? textElement.GetString()
                        : block.TryGetProperty("content", out var contentElement) && contentElement.ValueKind == JsonValueKind.String
                            ? contentElement.GetString()
                            : null;

                string[]? items = null;
                if (block.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
                {
                    // Items keep only string entries that are not blank, so ["a", 1, " "] becomes
                    // ["a"].
                    items = itemsElement.EnumerateArray()
                        .Where(entry => entry.ValueKind == JsonValueKind.String)
                        .Select(entry => entry.GetString() ?? string.Empty)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .ToArray();
                }

                var style =
                    block.TryGetProperty("style", out var styleElement) && styleElement.ValueKind == JsonValueKind.String
                        ? styleElement.GetString()
                        : null;

                var language =
                    block.TryGetProperty("language", out var languageElement) && languageElement.ValueKind == JsonValueKind.String
                        ? languageElement.GetString()
                        : null;

                var title =
                    block.TryGetProperty("title", out var titleElement) && titleElement.ValueKind == JsonValueKind.String
                        ? titleElement.GetString()
                        : null;

                var description =
                    block.TryGetProperty("description", out var descriptionElement) && descriptionElement.ValueKind == JsonValueKind.String
                        ? descriptionElement.GetString()
                        : null;

                // Columns and rows keep non-string cells as their JSON text, so the number 42
                // becomes "42". Rows that are not arrays are dropped.
                parsed.Add(new CanonicalResponseBlock
                {
                    Type = string.IsNullOrWhiteSpace(type) ? "paragraph" : type,
                    Text = text,
                    Items = items,
                    Style = style,
                    Language = language,
                    Title = title,
                    Description = description,
                    Columns = Strings(block, "columns"),
                    Rows = block.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array
                        ? rowsElement.EnumerateArray()
                            .Where(row => row.ValueKind == JsonValueKind.Array)
                            .Select(row => row.EnumerateArray()
                                .Select(cell => cell.ValueKind == JsonValueKind.String ? cell.GetString() ?? string.Empty : cell.ToString())
                                .ToArray())
                            .ToArray()
                        : null
                });
            }

            blocks = parsed;
            // Returns true even when nothing was parsed; the caller checks the count.
            return true;
        }

        // Each code example expands into up to three blocks in order: a heading from the title, a
        // paragraph from the description, then code that also carries the title and description.
        // For example, {"title":"Loops","code":"for ..."} yields a heading "Loops" and a code
        // block.
        if (element.TryGetProperty("code_examples", out var codeExamples)
            && codeExamples.ValueKind == JsonValueKind.Array)
        {
            var parsed = new List<CanonicalResponseBlock>();
            foreach (var example in codeExamples.EnumerateArray())
            {
                if (example.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var title =
                    example.TryGetProperty("title", out var titleElement) && titleElement.ValueKind == JsonValueKind.String
                        ? titleElement.GetString()
                        : null;

                var description =
                    example.TryGetProperty("description", out var descriptionElement) && descriptionElement.ValueKind == JsonValueKind.String
                        ? descriptionElement.GetString()
                        : null;

                var code =
                    example.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String
                        ? codeElement.GetString()
                        : null;

                var language =
                    example.TryGetProperty("language", out var languageElement) && languageElement.ValueKind == JsonValueKind.String
                        ? languageElement.GetString()
                        : null;

                if (!string.IsNullOrWhiteSpace(title))
                {
                    parsed.Add(new CanonicalResponseBlock
                    {
                        Type = "heading",
                        Text = title
                    });
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    parsed.Add(new CanonicalResponseBlock
                    {
                        Type = "paragraph",
                        Text = description
                    });
                }

                if (!string.IsNullOrWhiteSpace(code))
                {
                    parsed.Add(new CanonicalResponseBlock
                    {
                        Type = "code",
                        Text = code,
                        Language = language,
                        Title = title,
                        Description = description
                    });
                }
            }

            blocks = parsed;
            // Unlike the blocks path, this returns true only when at least one block was produced.
            return parsed.Count > 0;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the property is missing or not an array, which keeps Columns null rather
    /// than empty.
    /// </summary>
    private static IReadOnlyList<string>? Strings(JsonElement block, string name)
    {
        if (!block.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        return value.EnumerateArray().Select(entry => entry.ValueKind == JsonValueKind.String ? entry.GetString() ?? string.Empty : entry.ToString()).ToArray();
    }

    private static bool TryParseJsonObject(string? content, out JsonElement element)
    {
        element = default;
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var trimmed = content.Trim();
        // A brace check at both ends rejects most plain text before the parser runs.
        if (!trimmed.StartsWith('{') || !trimmed.EndsWith('}'))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Clone copies the root so the element stays usable after the using statement disposes
            // the document; without it, later property reads on the element would fail.
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON that passed the brace check ends here and is treated as not being an
            // object.
            return false;
        }
    }

    /// <summary>
    /// Only a non-empty code_examples array counts, so an empty one leaves the mode at
    /// direct_answer.
    /// </summary>
    private static bool TryDetectTutorialContent(string? content)
    {
        if (!TryParseJsonObject(content, out var element))
        {
            return false;
        }

        return element.TryGetProperty("code_examples", out var codeExamples)
               && codeExamples.ValueKind == JsonValueKind.Array
               && codeExamples.GetArrayLength() > 0;
    }

    /// <summary>
    /// Matching ignores surrounding spaces and case, so "Failed " yields failed. Unknown or missing
    /// values, including other spellings such as "canceled", map to running.
    /// </summary>
    private static string NormalizeTaskStatus(string? taskStatus)
    {
        var normalized = (taskStatus ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "queued" => "queued",
            "running" => "running",
            "completed" => "completed",
            "failed" => "failed",
            "cancelled" => "cancelled",
            _ => "running"
        };
    }

    /// <summary>
    /// Parses raw text that may contain markdown headings, code fences, lists,
    /// and paragraphs into properly ordered canonical blocks. Each structural
    /// element becomes its own block.
    /// </summary>
    private static IReadOnlyList<CanonicalResponseBlock> TryParseMarkdownBlocks(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Array.Empty<CanonicalResponseBlock>();
        }

        // Splitting on '\n' alone leaves '\r' on CRLF lines. TrimEnd removes it for the structural
        // checks, but lines inside code fences are kept as they are.
        var lines = content.Split('\n');
        var blocks = new List<CanonicalResponseBlock>();
        var i = 0;

        // Every branch advances i by at least one line, so the loop always ends.
        while (i < lines.Length)
        {
            var line = lines[i].TrimEnd();

            // Fenced code block (``` or ~~~)
            if (line.StartsWith("```", StringComparison.Ordinal) ||
                line.StartsWith("~~~", StringComparison.Ordinal))
            {
                // The opening fence must start at column zero because only the end of the line is
                // trimmed. Text after the fence becomes the language, or an empty string when
                // there is none.
                var fence = line.StartsWith("```", StringComparison.Ordinal) ? "```" : "~~~";
                var langTag = line.Length > fence.Length ? line[fence.Length..].Trim() : "";
                var codeLines = new List<string>();
                i++; // skip opening fence
                while (i < lines.Length)
                {
                    var codeLine = lines[i];
                    // The closing fence may be indented but must use the same characters. An
                    // unclosed fence swallows the rest of the input into the code block.
                    if (codeLine.TrimStart().StartsWith(fence, StringComparison.Ordinal))
                    {
                        i++; // skip closing fence
                        break;
                    }
                    codeLines.Add(codeLine);
                    i++;
                }

                blocks.Add(new CanonicalResponseBlock
                {
                    Type = "code",
                    Language = langTag,
                    Text = string.Join("\n", codeLines)
                });
                continue;
            }

            // Heading (# , ## , ### , etc.)
            var headingMatch = Regex.Match(line, @"^(#{1,6})\s+(.+)$");
            if (headingMatch.Success)
            {
                blocks.Add(new CanonicalResponseBlock
                {
                    Type = "heading",
                    Text = headingMatch.Groups[2].Value.Trim()
                });
                i++;
                continue;
            }

            // Bullet list
            if (Regex.IsMatch(line, @"^[-*]\s+"))
            {
                var items = new List<string>();
                while (i < lines.Length)
                {
                    var bulletLine = lines[i].TrimEnd();
                    var bulletMatch = Regex.Match(bulletLine, @"^[-*]\s+(.+)$");
                    if (!bulletMatch.Success) break;
                    items.Add(bulletMatch.Groups[1].Value.Trim());
                    i++;
                }

                blocks.Add(new CanonicalResponseBlock
                {
                    Type = "list",
                    Style = "bullet",
                    Items = items
                });
                continue;
            }

            // Numbered list
            if (Regex.IsMatch(line, @"^\d+\.\s+"))
            {
                var items = new List<string>();
                while (i < lines.Length)
                {
                    var numLine = lines[i].TrimEnd();
                    var numMatch = Regex.Match(numLine, @"^\d+\.\s+(.+)$");
                    if (!numMatch.Success) break;
                    items.Add(numMatch.Groups[1].Value.Trim());
                    i++;
                }

                blocks.Add(new CanonicalResponseBlock
                {
                    Type = "list",
                    Style = "numbered",
                    Items = items
                });
                continue;
            }

            // Blockquote
            if (line.StartsWith(">", StringComparison.Ordinal))
            {
                // Blank lines do not end a quote: they are absorbed, and the quote runs on until
                // the next non-blank line without ">". Every leading ">" is stripped, so nested
                // quotes flatten, and the result is emitted as a plain paragraph.
                var quoteLines = new List<string>();
                while (i < lines.Length)
                {
                    var quoteLine = lines[i].TrimEnd();
                    if (!quoteLine.StartsWith(">", StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(quoteLine))
                        break;
                    quoteLines.Add(quoteLine.TrimStart('>').TrimStart());
                    i++;
                }

                blocks.Add(new CanonicalResponseBlock
                {
                    Type = "paragraph",
                    Text = string.Join("\n", quoteLines).Trim()
                });
                continue;
            }

            // Blank line between blocks
            if (string.IsNullOrWhiteSpace(line))
            {
                i++;
                continue;
            }

            // Regular paragraph — collect consecutive non-empty, non-structural lines
            var paragraphLines = new List<string> { line };
            i++;
            while (i < lines.Length)
            {
                var contLine = lines[i].TrimEnd();
                if (string.IsNullOrWhiteSpace(contLine))
                {
                    i++;
                    break;
                }

                if (contLine.StartsWith("```", StringComparison.Ordinal) ||
                    contLine.StartsWith("~~~", StringComparison.Ordinal) ||
                    Regex.IsMatch(contLine, @"^(#{1,6})\s+") ||
                    Regex.IsMatch(contLine, @"^[-*]\s+") ||
                    Regex.IsMatch(contLine, @"^\d+\.\s+"))
                {
                    break;
                }

                paragraphLines.Add(contLine);
                i++;
            }

            blocks.Add(new CanonicalResponseBlock
            {
                Type = "paragraph",
                Text = string.Join("\n", paragraphLines)
            });
        }

        return blocks;
    }
}
