using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private static readonly HashSet<string> ContextStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "for", "of", "in", "on", "at", "by", "with", "and", "or", "all",
        "add", "update", "change", "modify", "fix", "create", "build", "implement", "enable", "find",
        "file", "files", "code", "project", "repo", "repository", "service", "system"
    };

    private static readonly IReadOnlyDictionary<string, string> ExecutionPayloadParts =
        new Dictionary<string, string>
        {
            ["context_files"] = "files",
            ["target_files"] = "files",
            ["target_snippet"] = "files",
            ["surrounding_context"] = "files",
            ["sections"] = "files",
            ["investigation_findings"] = "tools",
            ["workspace_diagnostics"] = "tools",
            ["memory_context"] = "conversation",
            ["selected_files"] = "workspace",
            ["scope"] = "workspace",
        };

    private static bool LooksLikeMeaningfulSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        return char.IsUpper(symbol[0])
            || symbol.Contains('.', StringComparison.Ordinal)
            || symbol.EndsWith("Async", StringComparison.Ordinal);
    }

    private static string Trim(string value, int maxChars, bool preserveWhitespace = false)
    {
        var normalized = preserveWhitespace ? value : value.Trim();
        return normalized.Length <= maxChars
            ? normalized
            : normalized[..maxChars];
    }

    private static string NormalizeLineEndings(string value)
    {
        return (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private static string[] BuildModifyRules(ModifyContractMode mode)
    {
        return mode switch
        {
            ModifyContractMode.LockedSnippetScopedEdit =>
            [
                "Modify ONLY the specified location.",
                "DO NOT change any unrelated code.",
                "DO NOT rewrite the entire file.",
                "Return deterministic localized search/replace edits only within the locked target_snippet.",
                "Each edit must include targetPath, search, and replace.",
                "Every search block must be copied exactly from the locked target_snippet.content.",
                "Do not synthesize, summarize, abbreviate, or normalize the search block.",
                "Do not use placeholder lines such as // ..., /* ... */, or ... in search or replace.",
                "replace must be the updated snippet that should replace search.",
                "Do not include unchanged surrounding code unless it is required for uniqueness or syntactic validity.",
                "Do not emit anchor objects, operations, positions, line numbers, or insertion instructions.",
                "Use only the locked target_snippet for edits and treat surrounding_context as reference-only.",
                "Do not output full file content or a regenerated method body.",
                "Do not include markdown fences or large standalone code blocks in search or replace.",
                "Do not emit raw diff hunks, signature fragments, or fallback targeting fields.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON.",
                "For modify responses, the top-level object must be exactly {\"edits\":[...]}.",
                "Return only a JSON object with key edits. No extra keys."
            ],
            ModifyContractMode.LocalizedMultiEdit =>
            [
                "Modify ONLY the specified target file.",
                "DO NOT change any unrelated code outside the objective scope.",
                "DO NOT rewrite the entire file.",
                "Return only deterministic localized search/replace edits.",
                "Return up to 6 edits when needed. Each edit must remain small and independently applicable.",
                "Use one edit per independent change. Do not pack distant changes into one large edit.",
                "For insertions, prefer a one-line or 2-5 line exact search anchor.",
                "Replacement should preserve the original searched lines exactly and only add the new line.",
                "Do not rewrite a method prefix just to insert multiple statements.",
                "Do not reindent existing lines.",
                "Edits must be non-overlapping and independently applicable to the original file.",
                "No edit search block may contain another edit search block.",
                "Do not return no-op edits where search and replace are identical.",
                "Do not reformat unrelated lines inside a search/replace block.",
                "Each edit must include targetPath, search, and replace.",
                "Each search block must match existing file content exactly.",
                "Do not synthesize, summarize, abbreviate, or normalize search blocks.",
                "Do not use placeholder lines such as // ..., /* ... */, or ... in search or replace.",
                "replace must be the updated snippet that should replace search.",
                "Each edit must stay inside one local method, constructor, or tightly bounded block.",
                "Keep each replacement block minimal and no more than 40 lines.",
                "Do not include unchanged surrounding code unless required for uniqueness or syntax.",
                "Do not emit anchor objects, operations, positions, line numbers, or insertion instructions.",
                "Do not output full file content, regenerated methods, or raw diff hunks.",
                "Return only a top-level JSON object with key edits and no extra keys.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON."
            ],
            ModifyContractMode.FileScopedRefactor =>
            [
                "Modify ONLY the specified target file.",
                "DO NOT change any unrelated code outside the objective scope.",
                "DO NOT rewrite the entire file.",
                "Return only deterministic localized search/replace edits.",
                "Multiple edits are allowed when the objective requires multiple independent changes.",
                "Return up to 6 edits when needed. Each edit must remain small and independently applicable.",
                "Do not pack distant changes into one large edit.",
                "Edits must be non-overlapping and independently applicable to the original file.",
                "No edit search block may contain another edit search block.",
                "Do not return no-op edits where search and replace are identical.",
                "Do not reformat unrelated lines inside a search/replace block.",
                "Each edit must include targetPath, search, and replace.",
                "Each search block must match existing file content exactly.",
                "Do not synthesize, summarize, abbreviate, or normalize search blocks.",
                "Do not use placeholder lines such as // ..., /* ... */, or ... in search or replace.",
                "replace must be the updated snippet that should replace search.",
                "Each edit must stay inside one local structural block.",
                "Do not modify trailing braces or unrelated file endings outside the searched block.",
                "Keep each replacement block minimal and no more than 40 lines.",
                "Do not include unchanged surrounding code unless required for uniqueness or syntax.",
                "Do not emit anchor objects, operations, positions, line numbers, or insertion instructions.",
                "Do not output full file content, regenerated methods, or raw diff hunks.",
                "Return only a top-level JSON object with key edits and no extra keys.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON."
            ],
            // A from-scratch project build: there is no file to match against,
            // so the model returns one edit per file with full content under an
            // empty search.
            ModifyContractMode.ScaffoldContract =>
            [
                "This is a from-scratch project build. The workspace is empty: you are creating the project, not editing anything.",
                "Return ONE EDIT PER FILE you are creating. Emit every file the project needs to run.",
                "Each edit must include targetPath, search, and replace.",
                "search MUST be an empty string (\"\") for every edit — there is no existing content to match against.",
                "replace MUST be the complete, runnable content of that file.",
                "You choose the directory layout, the file names, and the conventions appropriate to the stack the user asked for.",
                "Include the project/manifest and configuration files the stack needs to build and run, plus any container or compose file the user asked for.",
                "Do not use placeholder lines such as // ..., /* ... */, ... , or comments like \"rest of file unchanged\".",
                "Do not truncate any file. The usual per-edit line limits do not apply here.",
                "Do not include markdown fences.",
                "Include 'current_understanding' and 'action_rationale' alongside edits. Every response MUST include 'current_understanding' and 'action_rationale'. Together they are ONE short line in the user's chat, in plain words: the finding, then the move. 'current_understanding' = what you just found and what it means (max 160 characters, one sentence). 'action_rationale' = what you are doing next and what you expect it to tell you (max 110 characters, one clause). Shape to aim for: \"The discount takes off 10 instead of 10%, so 10% off 200 gives 190. Checking where the report gets the discount from.\" Name code only when it is the point. Each line must add new information — never parrot the request back, never reword your previous line, never open with filler. Your FIRST line should show what you understood the problem to BE before you announce any search. This is the user's live view of your work, NOT your private reasoning.",
                "Return a top-level JSON object with the key edits, plus current_understanding and action_rationale. No other keys.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON."
            ],
            // Creating a net-new file: the model returns the whole file under an
            // empty search.
            ModifyContractMode.NewFileContract =>
            [
                "The target file does not exist yet. You are creating it, not editing it.",
                "Return EXACTLY ONE edit.",
                "The edit must include targetPath, search, and replace.",
                "search MUST be an empty string (\"\") — there is no existing content to match against.",
                "replace MUST be the complete, compilable content of the new file, including namespace, usings, and all closing braces.",
                "Follow the conventions of the sibling files provided as context (namespace, naming, dependency injection style).",
                "Create ONLY the requested file. Do not emit edits for any other file, even to register or wire up the new type.",
                "If the new type must be registered elsewhere to work, mention that in the response content — do not edit that other file.",
                "Do not use placeholder lines such as // ..., /* ... */, ... , or comments like \"rest of file unchanged\".",
                "Do not truncate the file. The usual per-edit line limits do not apply here.",
                "Do not include markdown fences.",
                "Return only a top-level JSON object with key edits and no extra keys.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON."
            ],
            ModifyContractMode.WholeFileRewriteContract =>
            [
                "Localized edits to this file were tried and did not land. You are returning the file WHOLE.",
                "Return EXACTLY ONE edit.",
                "The edit must include targetPath, search, and replace.",
                "search MUST be an empty string (\"\") — the content you return replaces the file, so there is nothing to match.",
                "replace MUST be the complete content of the file AFTER your change: every import, every member you are keeping, and all closing braces.",
                "This REPLACES the file. Anything you leave out is deleted — carry across everything the change does not touch, unchanged.",
                "Do not use placeholder lines such as // ..., /* ... */, ... , or comments like \"rest of file unchanged\".",
                "Do not truncate the file. There is NO line limit here.",
                "Do not include markdown fences.",
                "Return only a top-level JSON object with key edits and no extra keys.",
                "Return ONLY valid JSON. Do not include explanations, markdown, comments, or text outside JSON."
            ],
            _ =>
            [
                "This request is too broad for direct modify execution.",
                "Do not emit modify edits.",
                "Return ONLY valid JSON."
            ]
        };
    }

    private static bool IsClassLikeSymbol(string kind)
    {
        return string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "interface", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "struct", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "record", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildAnchorIdentifier(SymbolDescriptor symbol)
    {
        return symbol.Name;
    }

    private SymbolDescriptor[] BuildSymbolCatalogPayload(AgentIntent intent)
    {
        var normalizedTargetPath = (intent.TargetPath ?? intent.RelevantSections.FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path)?.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            return Array.Empty<SymbolDescriptor>();
        }

        var relevantSections = intent.RelevantSections
            .Where(section => string.Equals((section.Path ?? normalizedTargetPath).Replace('\\', '/'), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section => !string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var sourceSection = ResolveSourceSection(relevantSections, normalizedTargetPath);
        var fileSection = ResolveFileSection(relevantSections, normalizedTargetPath) ?? sourceSection;

        if (fileSection is null)
        {
            return Array.Empty<SymbolDescriptor>();
        }

        var symbols = _methodCatalogService.ExtractSymbols(normalizedTargetPath, fileSection.Content, fileSection.StartLine ?? 1, fileSection.Members).ToArray();
        if (sourceSection?.StartLine is { } sourceStartLine && sourceSection.EndLine is { } sourceEndLine)
        {
            symbols = symbols
                .Where(symbol => symbol.StartLine >= sourceStartLine && symbol.EndLine <= sourceEndLine)
                .ToArray();
        }

        return symbols.Take(48).ToArray();
    }

    private static CodeContextSection? ResolveSourceSection(
        IReadOnlyList<CodeContextSection> sections,
        string targetPath)
    {
        return sections
            .Where(section => string.Equals((section.Path ?? targetPath).Replace('\\', '/'), targetPath, StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
            .OrderBy(section => GetSourceSectionRank(section))
            .ThenBy(section => GetSectionLength(section))
            .FirstOrDefault();
    }

    private static CodeContextSection? ResolveFileSection(
        IReadOnlyList<CodeContextSection> sections,
        string targetPath)
    {
        return sections
            .Where(section => string.Equals((section.Path ?? targetPath).Replace('\\', '/'), targetPath, StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(section => IsWholeFileSection(section))
            .ThenBy(section => GetFileSectionRank(section))
            .ThenByDescending(section => GetSectionLength(section))
            .FirstOrDefault();
    }

    private static int GetSourceSectionRank(CodeContextSection section)
    {
        return (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "selected_code" => 0,
            "nearest_function" => 1,
            "mentioned_file_plan" => 2,
            "plan_step_file" => 3,
            "mentioned_file" => 4,
            "cursor_window" => 5,
            _ => 10
        };
    }

    private static int GetFileSectionRank(CodeContextSection section)
    {
        return (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "current_file_context" => 0,
            "plan_step_file" => 0,
            "mentioned_file" => 1,
            "mentioned_file_plan" => 2,
            "batch_context_window" => 3,
            _ => 10
        };
    }

    private static int GetSectionLength(CodeContextSection section)
    {
        if (section.StartLine.HasValue && section.EndLine.HasValue)
        {
            return Math.Max(1, section.EndLine.Value - section.StartLine.Value + 1);
        }

        return CountLines(section.Content);
    }

    private static int CountLines(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        return normalized.Length == 0
            ? 0
            : normalized.Split('\n').Length;
    }

    private static bool IsWholeFileSection(CodeContextSection section)
    {
        return !section.StartLine.HasValue && !section.EndLine.HasValue;
    }

    private static object[] BuildRangePayload(AgentIntent intent)
    {
        return intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Path))
            .Where(section => section.StartLine.HasValue && section.EndLine.HasValue)
            .Select(section => new Dictionary<string, object?>
            {
                ["path"] = section.Path,
                ["purpose"] = section.Purpose,
                ["startLine"] = section.StartLine,
                ["endLine"] = section.EndLine
            })
            .ToArray();
    }

    private static string[] BuildPlanRules(PlannerContext plannerContext)
    {
        var rules = new List<string>
        {
            "Return only a JSON object with a steps array.",
            "Do not return an actions property.",
            "Do not return executor action types or execution payloads.",
            "Break the task into the smallest necessary file-level steps.",
            "Avoid redundant or administrative steps.",
            "Use action 'modify' for existing files and 'generate' for new files.",
            "Each step must include a plan field and a prompt object.",
            "Each prompt object must include targetPath, action, instruction, scope, context, and allowedFiles.",
            "Set prompt.targetPath to the exact file for that step.",
            "Set prompt.context to the exact local context needed for the execution model, not a vague summary.",
            "Prefer an existing feature flag, prop, option, hook, or component capability over adding duplicate state, UI, or infrastructure.",
            "If workspace evidence shows an existing capability already satisfies part of the request, describe it in prompt.context and plan only the remaining delta.",
            "Do not create a modify/generate step only to run build, test, lint, or validation commands; backend validation runs after approval.",
            "Do not execute any step or include code output."
        };

        if (plannerContext.IncludeDependencyImpactMetadata)
        {
            rules.Add("If a dependency impact set is provided, include all primaryFiles.");
            rules.Add("Include dependentFiles only for medium/high risk impact analysis (contract/signature/public API changes).");
            rules.Add("If impact analysis metadata is provided, include its recommendedFiles and prioritize high-risk usage files early.");
        }

        rules.Add("Use workspace context snippets as factual source of truth for method names, signatures, and existing tests when they are provided.");

        if (plannerContext.IsBugFix)
        {
            rules.Add("This is a bug fix: the test that shows the problem is written by its own step before your change and kept with it. Plan only the change to the product code that fixes the cause. Do not add, edit or remove test files unless the user asked for changes to tests.");
        }

        return rules.ToArray();
    }

    private static string[] BuildExecutionRules(TaskType taskType, bool structuredGenerate)
    {
        var rules = new List<string>
        {
            "This is execution mode, not planning mode.",
            "Do not return a steps property.",
            "Do not return planning instructions or planner metadata.",
            "Return only JSON matching the execution response schema.",
            "Return ONLY valid JSON. Do not include explanations, markdown, or text outside JSON."
        };

        if (taskType == TaskType.Modify)
        {
            rules.Add("Return structured patch/edit instructions only.");
            rules.Add("Control output size: return only minimal required edits and avoid redundant unchanged code.");
        }

        if (taskType is TaskType.Test or TaskType.Fix)
        {
            rules.Add("NEVER weaken, delete, skip or relax an existing test to make it pass. If a test fails after your change, the change is wrong until proven otherwise — a test asserts behaviour somebody decided on purpose. Changing the assertion, loosening a comparison, removing a case or marking it skipped is not a fix. If you believe the test itself is genuinely wrong, say so and explain why rather than editing it quietly.");
            rules.Add("A test that cannot fail proves nothing. When you add one, it must assert the OBSERVABLE result — the value returned, the file written, the payload sent — not that a method was called or that your own change exists.");
        }
        else if (taskType == TaskType.Generate && structuredGenerate)
        {
            rules.Add("Return mode/title/blocks only; do not return a top-level content blob.");
            rules.Add("Emit explanation content only as paragraph/heading/list/note blocks.");
            rules.Add("Emit code examples only as code blocks with explicit language/title/description/content.");
            rules.Add("Do not serialize raw arrays or objects as text for the user.");
            rules.Add("Do not embed JSON in paragraph, heading, list items, or note text.");
        }

        return rules.ToArray();
    }

    private IReadOnlyList<object> QueryMemoryForIntent(AgentIntent intent, TaskType taskType)
    {
        var facts = new List<object>();
        var objective = intent.Objective;
        if (string.IsNullOrWhiteSpace(objective))
        {
            return facts;
        }

        var keywords = ExtractContextTokens(objective);
        var seenKeys = new HashSet<string>();

        foreach (var keyword in keywords.Take(8))
        {
            if (string.IsNullOrWhiteSpace(keyword) || keyword.Length < 3)
            {
                continue;
            }

            var query = new AgentMemoryQuery
            {
                SearchText = keyword,
                MaxResults = 3,
                MinConfidence = 0.3
            };

            var results = _memoryService.Query(query);
            foreach (var item in results)
            {
                if (seenKeys.Add(item.Key))
                {
                    facts.Add(new
                    {
                        key = item.Key,
                        value = Trim(item.Value, 200),
                        category = item.Category,
                        confidence = item.Confidence,
                        sourceTool = item.SourceTool,
                        sourceFile = item.SourceFile
                    });
                }
            }
        }

        return facts.Take(10).ToList();
    }

    private static string ResolveMode(TaskType taskType, AgentRequest? request = null)
    {
        if (request?.Mode is not null)
        {
            return request.Mode;
        }

        return taskType switch
        {
            TaskType.Generate or TaskType.Modify => "code",
            TaskType.Fix => "debug",
            TaskType.Validate or TaskType.Review => "review",
            TaskType.Plan => "architect",
            _ => "code"
        };
    }

    private static IReadOnlyList<string> BuildModeSpecificRules(string mode, TaskType taskType)
    {
        var rules = new List<string>();

        switch (mode)
        {
            case "architect":
                rules.Add("You must produce a clear plan before writing any code.");
                rules.Add("Focus on architecture, design, and documentation.");
                rules.Add("Do not make implementation changes unless explicitly asked.");
                break;
            case "debug":
                rules.Add("Start by understanding the expected vs actual behaviour.");
                rules.Add("Isolate the root cause before applying a fix.");
                rules.Add("Verify the fix resolves the original issue.");
                break;
            case "investigate":
                rules.Add("Focus on reading and searching the codebase.");
                rules.Add("Do not make changes unless explicitly asked.");
                rules.Add("Provide clear summaries with file references.");
                break;
            case "review":
                rules.Add("Assess correctness, maintainability, security, and standards.");
                rules.Add("Consider edge cases, error handling, and performance.");
                rules.Add("Provide actionable feedback, not just observations.");
                break;
            case "artifact-update":
                rules.Add("Only modify documentation, configuration, and non-code artifacts.");
                rules.Add("Ensure consistency with existing documentation style.");
                rules.Add("Do not change code logic.");
                break;
            case "orchestrator":
                rules.Add("Plan the workflow before delegating sub-tasks.");
                rules.Add("Track progress across sub-tasks.");
                rules.Add("Synthesise results from different modes into a coherent outcome.");
                break;
        }

        return rules;
    }
}
