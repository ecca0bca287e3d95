/*
 * Turns rule text files under a workspace's ".misato" folder into prompt sections. The order is
 * fixed: global rules from rules, then mode rules from rules/modes/<mode>, then agent rules from
 * agent-rules. Each directory is read without recursion, only .md and .txt files count, and a
 * missing directory adds nothing. Each non-empty file becomes one section with a kind-prefixed
 * key, a kind title, a position-based priority and a rough token estimate.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Prompts;

public sealed class RuleSourceLoader : IRuleSourceLoader
{
    private const string MisaToDir   = ".misato";
    private const string RulesDir      = "rules";
    private const string ModesDir      = "modes";
    private const string AgentRulesDir = "agent-rules";

    /// <summary>
    /// Extensions match ignoring case, so ".MD" and ".TXT" files are accepted too.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".md", ".txt" };

    public async Task<IReadOnlyList<PromptSection>> LoadAsync(
        string workspaceRoot, string mode, CancellationToken cancellationToken = default)
    {
        var sections = new List<PromptSection>();

        var global = await LoadGlobalRulesAsync(workspaceRoot, cancellationToken);
        sections.AddRange(global);

        var modeRules = await LoadModeRulesAsync(workspaceRoot, mode, cancellationToken);
        sections.AddRange(modeRules);

        var agentRules = await LoadAgentRulesAsync(workspaceRoot, cancellationToken);
        sections.AddRange(agentRules);

        return sections;
    }

    private async Task<IReadOnlyList<PromptSection>> LoadGlobalRulesAsync(
        string workspaceRoot, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(workspaceRoot, MisaToDir, RulesDir);
        return await LoadMarkdownFilesFromDirAsync(dir, PromptSectionKind.GlobalRules,
            modeScope: null, cancellationToken);
    }

    private async Task<IReadOnlyList<PromptSection>> LoadModeRulesAsync(
        string workspaceRoot, string mode, CancellationToken cancellationToken)
    {
        // The mode string becomes a path segment unchanged, so on case-sensitive file systems its
        // casing must match the folder name.
        var dir = Path.Combine(workspaceRoot, MisaToDir, RulesDir, ModesDir, mode);
        var raw = await LoadMarkdownFilesFromDirAsync(dir, PromptSectionKind.ModeRules,
            modeScope: mode, cancellationToken);

        // Stamp the mode scope on every section so diagnostics show which mode the rule belongs to.
        var result = new List<PromptSection>(raw.Count);
        foreach (var section in raw)
            result.Add(section with { ModeScope = mode });
        return result;
    }

    private async Task<IReadOnlyList<PromptSection>> LoadAgentRulesAsync(
        string workspaceRoot, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(workspaceRoot, MisaToDir, AgentRulesDir);
        return await LoadMarkdownFilesFromDirAsync(dir, PromptSectionKind.AgentRules,
            modeScope: null, cancellationToken);
    }

    private static async Task<IReadOnlyList<PromptSection>> LoadMarkdownFilesFromDirAsync(
        string dirPath, PromptSectionKind kind, string? modeScope, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(dirPath))
            return Array.Empty<PromptSection>();

        var sections = new List<PromptSection>();
        // GetFiles makes no promise about order, so priorities follow whatever order the file
        // system reports.
        var files    = Directory.GetFiles(dirPath, "*.*", SearchOption.TopDirectoryOnly);

        foreach (var filePath in files)
        {
            var ext = Path.GetExtension(filePath);
            if (!SupportedExtensions.Contains(ext)) continue;

            // The catch below also swallows cancellation, so a cancelled read skips that file and
            // the loop moves on instead of stopping.
            try
            {
                var content = await File.ReadAllTextAsync(filePath, cancellationToken);
                // Stored content is trimmed, and files that are empty or whitespace-only are
                // skipped.
                content = content.Trim();
                if (string.IsNullOrEmpty(content)) continue;

                var filename = Path.GetFileNameWithoutExtension(filePath);
                // The count covers only sections already added, so skipped files leave no gaps. If
                // the first file is empty, the second file gets priority 0.
                var priority = sections.Count; // maintain directory order within kind

                // For kind ModeRules and file "Code Style", the key is "moderules_code_style" and
                // the title is "Mode Rule: Code Style".
                sections.Add(new PromptSection
                {
                    Key = kind.ToString().ToLowerInvariant() + "_" + SanitizeKey(filename),
                    Title = GetKindTitle(kind) + ": " + filename,
                    Content = content,
                    Kind = kind,
                    Priority = priority,
                    SourcePath = filePath,
                    ModeScope = modeScope,
                    EstimatedTokens = EstimateTokenCount(content)
                });
            }
            catch
            {
                // Skip unreadable files silently — rules should not crash the agent
            }
        }

        return sections;
    }

    /// <summary>
    /// Kinds without a listed title fall back to their enum name.
    /// </summary>
    private static string GetKindTitle(PromptSectionKind kind) => kind switch
    {
        PromptSectionKind.GlobalRules => "Global Rule",
        PromptSectionKind.ModeRules   => "Mode Rule",
        PromptSectionKind.AgentRules  => "Agent Rule",
        _                             => kind.ToString()
    };

    /// <summary>
    /// Replaces every character outside ASCII letters, digits and underscore with '_', then
    /// lowercases. "Rust-Notes.v2" becomes "rust_notes_v2", and "a-b" and "a b" both give "a_b".
    /// </summary>
    private static string SanitizeKey(string input) =>
        Regex.Replace(input, @"[^a-zA-Z0-9_]", "_").ToLowerInvariant();

    /// <summary>
    /// Estimates about four characters per token, rounded up, so 10 characters count as 3 tokens.
    /// </summary>
    private static int EstimateTokenCount(string text) =>
        (int)Math.Ceiling(text.Length / 4.0);
}
