/*
 * Builds the agent's system prompt by combining built-in sections with rule sections loaded for
 * the workspace, then rendering them as one text. ComposeAsync first builds the base sections from
 * the request. It asks the rule source loader for more sections only when a workspace root is set.
 * It then sorts everything by Priority and derives the rendered text, per-section diagnostics and
 * a summed token estimate from that one sorted list.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Prompts;

public sealed class PromptComposer : IPromptComposer
{
    private readonly IRuleSourceLoader _ruleSourceLoader;

    /// <summary>
    /// The loader is required, so passing null fails at construction rather than on the first
    /// compose.
    /// </summary>
    public PromptComposer(IRuleSourceLoader ruleSourceLoader)
    {
        _ruleSourceLoader = ruleSourceLoader ?? throw new ArgumentNullException(nameof(ruleSourceLoader));
    }

    /// <summary>
    /// Composes a system prompt from base template, mode-specific sections,
    /// and project rules. Returns section metadata for diagnostics.
    /// </summary>
    public async Task<PromptCompositionResult> ComposeAsync(
        AgentRequest request,
        string mode,
        CancellationToken cancellationToken = default)
    {
        var sections = BuildBaseSections(request, mode);

        var workspaceRoot = ResolveWorkspaceRoot(request);
        IReadOnlyList<PromptSection> ruleSections;
        // A missing context or workspace root resolves to an empty string, which skips the loader
        // and leaves only the base sections.
        if (!string.IsNullOrEmpty(workspaceRoot))
        {
            ruleSections = await _ruleSourceLoader.LoadAsync(workspaceRoot, mode, cancellationToken);
        }
        else
        {
            ruleSections = Array.Empty<PromptSection>();
        }

        var allSections = new List<PromptSection>(sections);
        allSections.AddRange(ruleSections);
        // Lower Priority comes first. List.Sort is not stable, so sections that share a Priority,
        // such as a loaded rule numbered like a base section, can come out in either order.
        allSections.Sort((a, b) => a.Priority.CompareTo(b.Priority));

        var promptText = RenderPrompt(allSections);
        var sources = BuildSourceDiagnostics(allSections);

        // Sections without an estimate are left out of the sum, and a total of zero is reported as
        // null rather than 0.
        var estimatedTokens = allSections
            .Select(s => s.EstimatedTokens)
            .Where(t => t.HasValue)
            .Sum(t => t!.Value);

        return new PromptCompositionResult
        {
            Mode = mode,
            PromptText = promptText,
            Sections = allSections,
            Sources = sources,
            EstimatedPromptTokens = estimatedTokens > 0 ? estimatedTokens : null
        };
    }

    private IReadOnlyList<PromptSection> BuildBaseSections(AgentRequest request, string mode)
    {
        var sections = new List<PromptSection>();

        // Base sections take consecutive priorities 0, 1 and, when instructions are present, 2, in
        // the order they are added.
        var basePriority = 0;

        // Only a null override falls back to the default prompt; an empty override string is used
        // as it is.
        var systemPrompt = request.Context?.SystemPromptOverride ?? GetDefaultSystemPrompt();
        sections.Add(new PromptSection
        {
            Key = "base_system",
            Title = "Base System Prompt",
            Content = systemPrompt,
            Kind = PromptSectionKind.BaseSystem,
            Priority = basePriority++,
            EstimatedTokens = EstimateTokenCount(systemPrompt)
        });

        var modeSpecific = $"You are operating in \"{mode}\" mode.";
        sections.Add(new PromptSection
        {
            Key = "built_in_mode_role",
            Title = $"Mode Role: {mode}",
            Content = modeSpecific,
            Kind = PromptSectionKind.BuiltInModeRole,
            Priority = basePriority++,
            EstimatedTokens = EstimateTokenCount(modeSpecific)
        });

        // Blank or whitespace-only instructions add no section, and passing this check also
        // guarantees Context is non-null on the next line.
        if (!string.IsNullOrWhiteSpace(request.Context?.Instructions))
        {
            var instructions = request.Context.Instructions;
            sections.Add(new PromptSection
            {
                Key = "instructions_file",
                Title = "Project Instructions",
                Content = instructions,
                Kind = PromptSectionKind.BuiltInModeInstructions,
                Priority = basePriority++,
                EstimatedTokens = EstimateTokenCount(instructions)
            });
        }

        return sections;
    }

    private static string RenderPrompt(IReadOnlyList<PromptSection> sections)
    {
        // Each section becomes a "## Title" heading, a blank line and its content, with sections
        // separated by a blank line; an empty list gives an empty string.
        return string.Join("\n\n", sections.Select(section =>
        {
            var header = $"## {section.Title}";
            return header + "\n\n" + section.Content;
        }));
    }

    private static IReadOnlyList<PromptSourceDiagnostics> BuildSourceDiagnostics(
        IReadOnlyList<PromptSection> sections)
    {
        // Produces one entry per section in sorted order, and every entry is marked as included
        // and untrimmed.
        return sections.Select(section => new PromptSourceDiagnostics
        {
            SourceType = section.Kind.ToString(),
            SourcePath = section.SourcePath,
            ModeScope = section.ModeScope,
            Included = true,
            Trimmed = false
        }).ToArray();
    }

    private static string ResolveWorkspaceRoot(AgentRequest request)
    {
        return request.Context?.WorkspaceRoot ?? string.Empty;
    }

    private static string GetDefaultSystemPrompt()
    {
        return "You are GarneTo, an expert software engineering agent.";
    }

    private static int EstimateTokenCount(string text)
    {
        // Rough estimate: ~4 characters per token (common for code)
        return (int)Math.Ceiling(text.Length / 4.0);
    }
}
