/*
 * Scores, filters and trims code context sections for prompts, and picks the one code region an
 * edit request should work on. Priority and verbatim checks rank sections by purpose and source,
 * with a bonus for the active file. Payload builders turn sections into dictionaries with per-task
 * character limits. For modify tasks, ResolveModifyTargetSection filters sections down to the
 * target path. It then narrows an over-long section to one method through the method catalog, or
 * to a line window anchored on prompt words, and reads the file from the repository snapshot root
 * when no section survives. Planner input is cut down to the last user turn plus a bounded block
 * of investigation evidence.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    /// <summary>
    /// Adds a file-match score to a purpose score. For example, a "mentioned_file" section on the
    /// active file scores 1000 + 300 = 1300. Distilled knowledge scores at least 2000, so it
    /// outranks every other section, whose maximum is 1000 + 500 = 1500.
    /// </summary>
    private static int GetPromptSectionPriority(CodeContextSection section, string activeFile)
    {
        string sp = NormalizePath(section.Path ?? string.Empty);
        string@as = NormalizePath(activeFile ?? string.Empty);
        // Paths are normalized before comparing, so separator or case differences do not lose the
        // active-file bonus.
        int basePriority = string.Equals(sp, @as, StringComparison.OrdinalIgnoreCase) ? 1000 : 0;
        if (string.Equals(section.Source, "distilled_knowledge", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(section.Purpose, "distilled_knowledge", StringComparison.OrdinalIgnoreCase))
        {
            // Distilled knowledge skips the purpose table, whether it is marked by Source or by
            // Purpose.
            return basePriority + 2000;
        }

        // A null or unlisted purpose falls to the lowest score, 50.
        int purposePriority = (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "selected_code" => 500,
            "current_file_context" => 450,
            "current_target" => 425,
            "plan_step_file" => 400,
            "mentioned_file" => 300,
            "retrieval" => 150,
            "related_file" => 125,
            _ => 50
        };

        return basePriority + purposePriority;
    }
    /// <summary>
    /// Covers the three highest-scoring purposes in GetPromptSectionPriority plus distilled
    /// knowledge by purpose or source; all other sections may be compressed.
    /// </summary>
    private static bool ShouldKeepSectionVerbatim(CodeContextSection section)
    {
        return string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(section.Purpose, "current_file_context", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(section.Purpose, "current_target", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(section.Purpose, "distilled_knowledge", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(section.Source, "distilled_knowledge", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Any category other than the three listed ones gets SemanticConvert.
    /// </summary>
    private static CompressionStrategy ResolveCompressionStrategy(ContextCategory category)
        => category switch
        {
            ContextCategory.Retrieval => CompressionStrategy.Collapse,
            ContextCategory.Investigation => CompressionStrategy.Summarize,
            ContextCategory.DistilledKnowledge => CompressionStrategy.None,
            _ => CompressionStrategy.SemanticConvert
        };

    /// <summary>
    /// The floor of 1 makes even an empty section cost one token. Content is estimated as English
    /// text whatever it actually contains.
    /// </summary>
    private static int EstimateSectionTokens(CodeContextSection section)
        => Math.Max(1, TokenEstimator.Estimate(section.Content ?? string.Empty, ContentKind.English));

    /// <summary>
    /// The optional arguments replace the matching properties only when non-null, so a null
    /// argument keeps the source value and this helper can never clear those fields.
    /// </summary>
    private static AgentIntent CloneIntent(
        AgentIntent source,
        IReadOnlyList<WorkspaceDiagnostic>? diagnostics = null,
        IReadOnlyList<string>? discoveredFiles = null,
        string? targetPath = null,
        DependencyImpactSet? dependencyImpact = null)
    {
        return source with
        {
            SessionId = source.SessionId,
            Objective = source.Objective,
            OriginalInput = source.OriginalInput,
            TargetPath = targetPath ?? source.TargetPath,
            OutputPath = source.OutputPath,
            IdeAction = source.IdeAction,
            RelevantSections = source.RelevantSections,
            DiscoveredFiles = discoveredFiles ?? source.DiscoveredFiles,
            DependencyImpact = dependencyImpact ?? source.DependencyImpact,
            ImpactAnalysis = source.ImpactAnalysis,
            Diagnostics = diagnostics ?? source.Diagnostics,
            UseLocal = source.UseLocal,
            HighRiskApprovalGranted = source.HighRiskApprovalGranted,
            OperationBatchIndex = source.OperationBatchIndex,
            OperationBatchTotal = source.OperationBatchTotal,
            CurrentOperationBatch = source.CurrentOperationBatch,
            PendingOperationCount = source.PendingOperationCount,
            CanonicalEnvelope = source.CanonicalEnvelope
        };
    }

    /// <summary>
    /// Scans the prompt for fixed phrases and returns canonical labels in the order of the checks.
    /// For example, "keep the change minimal and do it safely" yields ["keep the change minimal",
    /// "safely"].
    /// </summary>
    private static string[] ExtractUserConstraints(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return Array.Empty<string>();
        }

        List<string> constraints = new();
        AddConstraintIfMatched(constraints, prompt, @"\bminimum necessary changes?\b", "minimum necessary changes");
        AddConstraintIfMatched(constraints, prompt, @"\bkeep the change minimal\b|\bchange minimal\b", "keep the change minimal");
        // Matches the bare word anywhere, such as in "a small fix".
        AddConstraintIfMatched(constraints, prompt, @"\bsmall\b", "small");
        AddConstraintIfMatched(constraints, prompt, @"\bimprove safely\b|\bsafely\b", "safely");
        AddConstraintIfMatched(constraints, prompt, @"\bdo not change behavior\b|\bwithout changing behavior\b", "do not change behavior");
        AddConstraintIfMatched(constraints, prompt, @"\bone suitable\b|\bsuitable place\b", "one suitable place");
        return constraints.ToArray();
    }

    /// <summary>
    /// Matching is case-insensitive and culture-invariant. A label already in the list is not added
    /// twice, checked case-insensitively.
    /// </summary>
    private static void AddConstraintIfMatched(List<string> constraints, string prompt, string pattern, string value)
    {
        if (Regex.IsMatch(prompt, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
            !constraints.Any(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
        {
            constraints.Add(value);
        }
    }

    /// <summary>
    /// Keeps, in input order, at most six non-empty sections that come from retrieval, related
    /// files or batch guidance, by purpose or source. Each becomes a dictionary with a
    /// forward-slash path, its purpose and a summary trimmed to 400 characters.
    /// </summary>
    private static object[] BuildInvestigationFindings(IReadOnlyList<CodeContextSection> sections)
    {
        return sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section =>
                string.Equals(section.Purpose, "retrieval", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "related_file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "batch_execution_guidance", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Source, "codebase_retrieval", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Source, "patch_batch_executor", StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .Select(section => (object)new Dictionary<string, object?>
            {
                // Path stays null when the section has none.
                ["path"] = section.Path?.Replace('\\', '/'),
                ["purpose"] = section.Purpose,
                ["summary"] = Trim(section.Content ?? string.Empty, 400, true)
            })
            .ToArray();
    }

    /// <summary>
    /// Trims and lowercases the value, so " Error " becomes "error". Null or anything unrecognized,
    /// such as "hint", becomes "info".
    /// </summary>
    private static string NormalizeDiagnosticSeverity(string? severity)
    {
        return severity?.Trim().ToLowerInvariant() switch
        {
            "error" => "error",
            "warning" => "warning",
            _ => "info"
        };
    }

    private static string SanitizeExecutionInput(string input)
    {
        return ObjectiveSanitizer.Clean(input);
    }

    /// <summary>
    /// Splits the input at the evidence marker and keeps only the last user turn of the part before
    /// it, cleaned. The evidence part is then re-appended, trimmed to PlannerDiagnosisCharLimit.
    /// For example, "USER: a\nUSER: fix X\n**What the investigation found:** E" becomes the cleaned
    /// "fix X", a newline, then the trimmed evidence.
    /// </summary>
    private static string SanitizePlannerInput(string input)
    {
        // Line endings are unified first, so the marker search and the USER: regex see only "\n".
        string normalized = (input ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        const string evidenceMarker = "**What the investigation found:**";
        // The marker is matched case-sensitively and only at its first occurrence.
        int evidenceIndex = normalized.IndexOf(evidenceMarker, StringComparison.Ordinal);
        string promptSegment = evidenceIndex >= 0
            ? normalized[..evidenceIndex]
            : normalized;

        // Only the text before the marker is searched, so a "USER:" inside the evidence is never
        // taken as the last turn.
        string lastUserSegment = ExtractLastPlannerUserSegment(promptSegment);

        string strippedPrompt = StripPlannerContextBlocks(lastUserSegment).Trim();
        return evidenceIndex >= 0
            ? strippedPrompt + "\n" + Trim(normalized[evidenceIndex..], PlannerDiagnosisCharLimit, true).Trim()
            : strippedPrompt;
    }

    /// <summary>
    /// Finds "USER:" at the start of the text or of a line, in any case, and returns everything
    /// after the last one, trimmed. With no match, the input comes back unchanged and untrimmed.
    /// </summary>
    private static string ExtractLastPlannerUserSegment(string input)
    {
        MatchCollection matches = Regex.Matches(
            input,
            @"(?:^|\n)USER:\s*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (matches.Count == 0)
        {
            return input;
        }

        Match lastMatch = matches[^1];
        return input[(lastMatch.Index + lastMatch.Length)..].Trim();
    }

    private static string StripPlannerContextBlocks(string input)
    {
        return ObjectiveSanitizer.Clean(input);
    }

    /// <summary>
    /// Investigate uses the current-file limit. Modify uses the batch-guidance limit for guidance
    /// sections and the snippet limit otherwise. Other tasks get 900 characters. The guarded Modify
    /// arm must stay above the plain one or it would never be reached.
    /// </summary>
    private static Dictionary<string, object?> BuildSectionPayload(CodeContextSection section, TaskType taskType)
    {
        int limit = taskType switch
        {
            TaskType.Investigate => CurrentFileContextCharLimit,
            TaskType.Modify when string.Equals(section.Purpose, "batch_execution_guidance", StringComparison.OrdinalIgnoreCase) => BatchGuidanceCharLimit,
            TaskType.Modify => ModifySnippetCharLimit,
            _ => 900
        };

        var payload = new Dictionary<string, object?>
        {
            ["content"] = Trim(section.Content, limit, taskType is TaskType.Investigate or TaskType.Modify)
        };

        // Optional keys are added only when the values exist, so absent fields are left out
        // instead of being sent as nulls.
        if (!string.IsNullOrWhiteSpace(section.Path))
        {
            payload["path"] = section.Path;
        }

        if (section.StartLine.HasValue)
        {
            payload["start"] = section.StartLine.Value;
        }

        if (section.EndLine.HasValue)
        {
            payload["end"] = section.EndLine.Value;
        }

        // Members are flattened into plain dictionaries with their line spans.
        if (section.Members.Count > 0)
        {
            payload["members"] = section.Members.Select(member => new Dictionary<string, object?>
            {
                ["name"] = member.Name,
                ["kind"] = member.Kind,
                ["signature"] = member.Signature,
                ["containerName"] = member.ContainerName,
                ["startLine"] = member.StartLine,
                ["endLine"] = member.EndLine
            }).ToArray();
        }

        return payload;
    }

    /// <summary>
    /// Chooses a target path from the intent, or from the first section that has a path. With no
    /// path at all, only the first section is returned. Otherwise the best source section and the
    /// file section for that path are merged into one compact section.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> BuildModifyPromptSections(AgentIntent intent)
    {
        string? targetPath = intent.TargetPath ?? intent.RelevantSections.FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path;
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return intent.RelevantSections.Take(1).ToArray();
        }

        string normalizedTargetPath = NormalizePath(targetPath);
        // A section without a path is treated as belonging to the target. Empty, plan-instruction
        // and repository-map sections never become candidates.
        CodeContextSection[] candidates = intent.RelevantSections
            .Where(section => string.Equals(NormalizePath(section.Path ?? normalizedTargetPath), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section => !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (candidates.Length == 0)
        {
            return Array.Empty<CodeContextSection>();
        }

        // ResolveSourceSection may find nothing, and the first candidate is used then.
        CodeContextSection source = ResolveSourceSection(candidates, normalizedTargetPath) ?? candidates[0];
        CodeContextSection? file = ResolveFileSection(candidates, normalizedTargetPath);
        return new[] { CreateCompactModifySection(source, file, normalizedTargetPath) };
    }

    /// <summary>
    /// Returns the single section the edit should focus on, or null. It uses the same filter as
    /// BuildModifyPromptSections and also drops sections whose content has placeholder
    /// abbreviations. With no candidate, it reads the file from disk. Otherwise the best-ranked,
    /// shortest candidate is narrowed when it is too broad.
    /// </summary>
    private CodeContextSection? ResolveModifyTargetSection(AgentIntent intent)
    {
        string? targetPath = intent.TargetPath ?? intent.RelevantSections.FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path;
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        string normalizedTargetPath = NormalizePath(targetPath);
        CodeContextSection[] candidates = intent.RelevantSections
            .Where(section => string.Equals(NormalizePath(section.Path ?? normalizedTargetPath), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section => !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
            .Where(section => !ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(section.Content))
            .ToArray();

        // Under the broad contract the whole-file section is preferred. It is cut to a window only
        // when it is longer than the threshold.
        if (ShouldUseBroadModifyContract(intent))
        {
            CodeContextSection? resolved = ResolveFileSection(candidates, normalizedTargetPath)
                ?? candidates
                    .OrderBy(section => GetSourceSectionRank(section))
                    .ThenBy(section => GetSectionLength(section))
                    .FirstOrDefault();
            if (resolved is not null)
            {
                // A null window means the section is short enough, so it is used as is.
                return TryCreateFocusedWindowSection(intent, normalizedTargetPath, resolved) ?? resolved;
            }
        }

        CodeContextSection? section = candidates
            .OrderBy(section => GetSourceSectionRank(section))
            .ThenBy(section => GetSectionLength(section))
            .FirstOrDefault();

        return section is null
            ? TryHydrateModifyTargetSection(intent, normalizedTargetPath)
            : TryNarrowOverbroadModifySection(intent, normalizedTargetPath, section) ?? section;
    }

    /// <summary>
    /// Returns a narrower replacement, or null to tell the caller to keep the given section.
    /// File-level sections are always narrowed. Other sections are narrowed only when they are
    /// longer than BroadModifySectionLineThreshold lines.
    /// </summary>
    private CodeContextSection? TryNarrowOverbroadModifySection(AgentIntent intent, string normalizedTargetPath, CodeContextSection section)
    {
        if (string.IsNullOrWhiteSpace(section.Content))
        {
            return null;
        }

        if (ShouldUseBroadModifyContract(intent))
        {
            return TryCreateFocusedWindowSection(intent, normalizedTargetPath, section);
        }

        bool shouldNarrow = IsWholeFileSection(section) ||
            string.Equals(section.Purpose, "plan_step_file", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(section.Purpose, "mentioned_file", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(section.Purpose, "resolved_file_content", StringComparison.OrdinalIgnoreCase);

        if (!shouldNarrow && GetSectionLength(section) <= BroadModifySectionLineThreshold)
        {
            return null;
        }

        // Passing the section's start line, defaulting to 1, keeps the extracted method line
        // numbers aligned with the real file.
        IReadOnlyList<MethodDescriptor> methods = _methodCatalogService.ExtractMethods(normalizedTargetPath, section.Content, section.StartLine ?? 1, section.Members);
        if (methods.Count == 0)
        {
            // Without recognizable methods, a line window is the only way left to shrink the
            // section.
            return TryCreateFocusedWindowSection(intent, normalizedTargetPath, section);
        }

        // A method named in the prompt wins. Otherwise the first signature containing "public" in
        // any case is used, and then simply the first method.
        MethodDescriptor? target = ResolveExplicitObjectiveMember(intent, methods)
            ?? methods.FirstOrDefault(method => method.Signature.Contains("public", StringComparison.OrdinalIgnoreCase))
            ?? methods[0];

        // A method with no body text cannot stand in for the section, so the original is kept.
        if (string.IsNullOrWhiteSpace(target.Body))
        {
            return null;
        }

        return new CodeContextSection
        {
            Path = normalizedTargetPath,
            Purpose = "selected_code",
            StartLine = target.StartLine,
            EndLine = target.EndLine,
            Content = target.Body,
            Members = new[]
            {
                new CodeContextMember
                {
                    Name = target.Name,
                    Kind = target.Kind,
                    Signature = target.Signature,
                    ContainerName = target.ContainerName,
                    StartLine = target.StartLine,
                    EndLine = target.EndLine
                }
            }
        };
    }

    /// <summary>
    /// Cuts a section longer than the threshold down to exactly threshold lines, centered on the
    /// first line that mentions a prompt token. It returns null for shorter sections. The full
    /// member list of the original section is carried over.
    /// </summary>
    private static CodeContextSection? TryCreateFocusedWindowSection(AgentIntent intent, string normalizedTargetPath, CodeContextSection section)
    {
        string content = NormalizeLineEndings(section.Content);
        string[] lines = content.Split('\n', StringSplitOptions.None);
        if (lines.Length <= BroadModifySectionLineThreshold)
        {
            return null;
        }

        IReadOnlyList<string> promptTokens = ExtractContextTokens($"{intent.Objective}\n{intent.OriginalInput}");
        int anchorLine = FindAnchorLine(lines, promptTokens);
        int windowLines = Math.Min(BroadModifySectionLineThreshold, lines.Length);
        int startIndex = Math.Max(0, Math.Min(anchorLine - (windowLines / 2), lines.Length - windowLines));
        string[] windowContent = lines.Skip(startIndex).Take(windowLines).ToArray();
        int sectionStartLine = (section.StartLine ?? 1) + startIndex;

        return new CodeContextSection
        {
            Path = normalizedTargetPath,
            Purpose = "cursor_window",
            StartLine = sectionStartLine,
            EndLine = sectionStartLine + windowContent.Length - 1,
            Content = string.Join("\n", windowContent),
            Members = section.Members
        };
    }

    /// <summary>
    /// Returns the index of the first non-blank line whose normalized text contains any token. With
    /// no tokens or no hit it returns 0, which puts the window at the top.
    /// </summary>
    private static int FindAnchorLine(IReadOnlyList<string> lines, IReadOnlyList<string> promptTokens)
    {
        if (promptTokens.Count == 0)
        {
            return 0;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            string normalizedLine = NormalizeToken(lines[i]);
            if (string.IsNullOrWhiteSpace(normalizedLine))
            {
                continue;
            }

            if (promptTokens.Any(token => normalizedLine.Contains(token, StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        return 0;
    }

    private CodeContextSection? TryHydrateModifyTargetSection(AgentIntent intent, string normalizedTargetPath)
    {
        string? content = TryReadWorkspaceFile(normalizedTargetPath);
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        IReadOnlyList<MethodDescriptor> methods = _methodCatalogService.ExtractMethods(normalizedTargetPath, content, 1);
        MethodDescriptor? target = ResolveExplicitObjectiveMember(intent, methods);
        if (target is not null)
        {
            return new CodeContextSection
            {
                Path = normalizedTargetPath,
                Purpose = "selected_code",
                StartLine = target.StartLine,
                EndLine = target.EndLine,
                Content = target.Body,
                Members = new[]
                {
                    new CodeContextMember
                    {
                        Name = target.Name,
                        Kind = target.Kind,
                        Signature = target.Signature,
                        ContainerName = target.ContainerName,
                        StartLine = target.StartLine,
                        EndLine = target.EndLine
                    }
                }
            };
        }

        return new CodeContextSection
        {
            Path = normalizedTargetPath,
            Purpose = "resolved_file_content",
            StartLine = 1,
            EndLine = CountLines(content),
            Content = content
        };
    }

    /// <summary>
    /// Returns null when the snapshot has no root, when the path leaves the root, when the file is
    /// missing or when reading throws. Forward slashes are first converted to the OS separator.
    /// </summary>
    private string? TryReadWorkspaceFile(string normalizedTargetPath)
    {
        RepositoryIndexSnapshot snapshot = _repositoryIndexService.GetSnapshot();
        string rootPath = snapshot.RootPath;
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return null;
        }

        string relativePath = normalizedTargetPath.Replace('/', Path.DirectorySeparatorChar);
        string? absolutePath = ResolvePathWithinRoot(rootPath, relativePath);
        if (absolutePath is null || !File.Exists(absolutePath))
        {
            return null;
        }

        try
        {
            return File.ReadAllText(absolutePath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the candidate to a full path and rejects it if its path relative to the root climbs
    /// out with "..". For example, root "/repo" with "../etc/x" gives "../etc/x" and null. A rooted
    /// result, as for another drive on Windows, is rejected too.
    /// </summary>
    private static string? ResolvePathWithinRoot(string rootPath, string relativePath)
    {
        try
        {
            string rootFullPath = Path.GetFullPath(rootPath);
            string candidate = Path.GetFullPath(Path.Combine(rootFullPath, relativePath));
            string relativeToRoot = Path.GetRelativePath(rootFullPath, candidate);
            if (relativeToRoot == ".." ||
                relativeToRoot.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relativeToRoot.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(relativeToRoot))
            {
                return null;
            }

            return candidate;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects methods whose name or signature occurs, case-insensitively, in the objective or
    /// original input, and accepts only a single match. For example, methods Save and SaveAll with
    /// a prompt naming "SaveAll" match both, because "Save" is a substring, so the result is null.
    /// </summary>
    private static MethodDescriptor? ResolveExplicitObjectiveMember(AgentIntent intent, IReadOnlyList<MethodDescriptor> methods)
    {
        if (methods.Count == 0)
        {
            return null;
        }

        string searchText = $"{intent.Objective}\n{intent.OriginalInput}";
        MethodDescriptor[] matches = methods
            .Where(method => searchText.Contains(method.Name, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(method.Signature) && searchText.Contains(method.Signature, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(method => method.StartLine)
            .ToArray();

        if (matches.Length != 1)
        {
            return null;
        }

        return matches[0];
    }

    /// <summary>
    /// Unlike BuildSectionPayload, every key is always present, with nulls for missing line
    /// numbers, and the content is cut to the caller's limit.
    /// </summary>
    private static object BuildModifyTargetSnippetPayload(CodeContextSection section, int contentLimit)
    {
        return new Dictionary<string, object?>
        {
            ["path"] = section.Path,
            ["purpose"] = section.Purpose,
            ["startLine"] = section.StartLine,
            ["endLine"] = section.EndLine,
            ["content"] = Trim(section.Content, contentLimit, true)
        };
    }
}
