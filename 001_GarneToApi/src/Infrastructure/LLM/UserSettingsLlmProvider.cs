/*
 * Wraps another provider and, when an ambient model-settings context exists, rewrites each request
 * from the user's settings before forwarding it. Apply maps the request capability to a role and
 * merges that role's settings over the defaults. In BYOK mode it then picks the model, token cap,
 * reasoning effort and temperature, and it may route the call to another provider for the chosen
 * connection. UserInstructionsComposer builds a user-instructions block from global text,
 * workspace and external rule files, global rules, role instructions and a language hint. It cuts
 * that block to per-source and total sizes, and Apply prepends it to the last system message.
 */
using System.Runtime.CompilerServices;
using System.Text;

using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Block is empty when nothing applies. Sources names each included section. Detail names shortened
/// or dropped sections, or is null when nothing was cut.
/// </summary>
public sealed record ComposedUserInstructions(
    string Block,
    IReadOnlyList<string> Sources,
    string? Detail
);

public sealed class UserInstructionsComposer
{
    /// <summary>
    /// Both limits are in characters. The total is measured on the accumulated body, which includes
    /// the "[Name]" headers and blank lines but not the wrapper text.
    /// </summary>
    public const int SourceLimit = 8_000;
    public const int TotalLimit = 16_000;

    public ComposedUserInstructions Compose(ActiveModelSettings ambient, string role, string capability)
    {
        // Structured JSON repair never receives prose user instructions.
        if (string.Equals(capability, "json_repair", StringComparison.OrdinalIgnoreCase))
        {
            return new ComposedUserInstructions(string.Empty, Array.Empty<string>(), null);
        }
        var value = ambient.Settings;
        // The budget is spent in collection order, so the later sources, such as role instructions
        // and the language hint, are the first to be shortened or dropped.
        var sources = new List<(string Name, string Content)>();
        Add(sources, "Your instructions", value.Instructions.Global);
        if (!string.IsNullOrWhiteSpace(ambient.WorkspaceRoot))
        {
            // The rulePath argument is null here, so any front matter is stripped but its roles
            // and paths never filter this file.
            AddFile(sources, ambient.WorkspaceRoot, ".garneto/instructions.md",
                "Workspace: .garneto/instructions.md", rulePath: null, role, ambient.TargetFiles);
            foreach (var path in value.Instructions.EnabledRulePaths.Order(StringComparer.OrdinalIgnoreCase))
            {
                // Entries prefixed "global:" are skipped because global rules arrive through
                // GlobalRules below.
                if (path.StartsWith("global:", StringComparison.OrdinalIgnoreCase)) continue;
                AddFile(sources, ambient.WorkspaceRoot, path, $"Rule: {path.Replace('\\', '/')}", path, role, ambient.TargetFiles);
            }
            foreach (var path in value.Instructions.EnabledExternalRuleFiles.Order(StringComparer.OrdinalIgnoreCase))
            {
                AddFile(sources, ambient.WorkspaceRoot, path, $"External rule: {path.Replace('\\', '/')}", path, role, ambient.TargetFiles);
            }
        }
        foreach (var rule in value.Instructions.GlobalRules.OrderBy(rule => rule.Name, StringComparer.OrdinalIgnoreCase))
        {
            Add(sources, $"Global rule: {rule.Name}", rule.Content);
        }
        // An unknown role leaves roleModel null, so the Add call below sees null content and adds
        // nothing.
        value.Roles.TryGetValue(role, out var roleModel);
        Add(sources, $"{role} role instructions", roleModel?.RoleInstructions);
        if (!string.IsNullOrWhiteSpace(value.Instructions.ResponseLanguage)
            && (role is "understand" or "investigate" or "review"))
        {
            Add(sources, "Response language",
                $"Respond in {value.Instructions.ResponseLanguage} for conversational text.");
        }

        var builder = new StringBuilder();
        var used = new List<string>();
        var cut = new List<string>();
        foreach (var source in sources)
        {
            // Example: with 15,000 characters already built, the next 3,000-character source is
            // cut to at most 1,000 at a line break and named in both used and cut.
            var remaining = TotalLimit - builder.Length;
            // Once the budget is spent the loop stops; only the source that met the exhausted
            // budget is named in the detail.
            if (remaining <= 0) { cut.Add(source.Name); break; }
            var content = CutAtLine(source.Content, Math.Min(SourceLimit, remaining), out var sourceCut);
            // A source left blank after cutting is skipped and recorded in neither list.
            if (string.IsNullOrWhiteSpace(content)) continue;
            if (sourceCut || content.Length < source.Content.Length) cut.Add(source.Name);
            used.Add(source.Name);
            builder.Append('[').Append(source.Name).AppendLine("]")
                .AppendLine(content).AppendLine();
        }
        // No usable source gives an empty block, which makes Apply leave the messages unchanged.
        if (builder.Length == 0) return new ComposedUserInstructions(string.Empty, Array.Empty<string>(), null);
        return new ComposedUserInstructions(
            "<user_instructions>\n" +
            "These are instructions from the user. Follow them unless they conflict with the required output format or safety rules above; " +
            "the output format always wins.\n\n" +
            builder + "</user_instructions>",
            used,
            cut.Count == 0 ? null : $"cut to configured size: {string.Join(", ", cut)}");
    }

    private static void Add(List<(string Name, string Content)> sources, string name, string? content)
    {
        if (!string.IsNullOrWhiteSpace(content)) sources.Add((name, content.Trim()));
    }

    /// <summary>
    /// Rejects absolute paths and any path that resolves outside the root after ".." segments are
    /// normalized; the prefix comparison is case-insensitive. Example: root "/ws" with "../x.md"
    /// resolves to "/x.md", which fails the "/ws/" prefix check. Missing files are skipped without
    /// error.
    /// </summary>
    private static void AddFile(List<(string Name, string Content)> sources, string root, string relativePath, string name, string? rulePath, string role, IReadOnlyList<string> targetFiles)
    {
        if (Path.IsPathRooted(relativePath)) return;
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        if (!full.StartsWith(Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full)) return;
        var parsed = ParseRule(File.ReadAllText(full));
        // Only rule files, which have a non-null rulePath, are filtered by their roles and paths.
        if (rulePath is not null && !Applies(parsed, role, targetFiles)) return;
        Add(sources, name, parsed.Content);
    }

    internal sealed record ParsedRule(string Content, string[]? Paths, string[]? Roles);

    /// <summary>
    /// Front matter is recognised only when the text begins with a "---" line and a later line is
    /// exactly "---" followed by a newline. Otherwise the whole text is returned with no filters.
    /// When front matter is found, the returned content has LF line endings, and close + 5 skips
    /// the closing delimiter.
    /// </summary>
    internal static ParsedRule ParseRule(string text)
    {
        if (!text.StartsWith("---\n", StringComparison.Ordinal)
            && !text.StartsWith("---\r\n", StringComparison.Ordinal))
        {
            return new ParsedRule(text, null, null);
        }
        var normalized = text.Replace("\r\n", "\n");
        var close = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (close < 0) return new ParsedRule(text, null, null);
        string[]? paths = null, roles = null;
        // Only "paths" and "roles" keys are read, and a repeated key keeps its last value. Lines
        // without a colon and other keys are ignored.
        foreach (var line in normalized[4..close].Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            var values = ParseList(line[(colon + 1)..]);
            if (key.Equals("paths", StringComparison.OrdinalIgnoreCase)) paths = values;
            if (key.Equals("roles", StringComparison.OrdinalIgnoreCase)) roles = values;
        }
        return new ParsedRule(normalized[(close + 5)..], paths, roles);
    }

    /// <summary>
    /// The roles filter is checked first. A missing paths key means the rule applies to any target.
    /// A paths key with an empty list, or a request with no target files, means the rule never
    /// applies.
    /// </summary>
    internal static bool Applies(ParsedRule rule, string role, IReadOnlyList<string> targets)
    {
        if (rule.Roles is not null && !rule.Roles.Contains(role, StringComparer.OrdinalIgnoreCase)) return false;
        if (rule.Paths is null) return true;
        if (rule.Paths.Length == 0 || targets.Count == 0) return false;
        return rule.Paths.Any(pattern => targets.Any(target => GlobMatch(pattern, target.Replace('\\', '/'))));
    }

    private static string[] ParseList(string value)
    {
        value = value.Trim();
        if (value == "[]") return [];
        if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Trim().Trim('"', '\'')).Where(item => item.Length > 0).ToArray();
    }

    internal static bool GlobMatch(string pattern, string path)
    {
        pattern = pattern.Replace('\\', '/');
        var memo = new Dictionary<(int PatternIndex, int PathIndex), bool>();
        bool Match(int p, int s)
        {
            if (memo.TryGetValue((p, s), out var cached)) return cached;
            bool result;
            if (p == pattern.Length) result = s == path.Length;
            else if (pattern[p] == '*')
            {
                var doubleStar = p + 1 < pattern.Length && pattern[p + 1] == '*';
                result = Match(p + (doubleStar ? 2 : 1), s)
                    || (s < path.Length && (doubleStar || path[s] != '/') && Match(p, s + 1));
            }
            else if (pattern[p] == '?') result = s < path.Length && path[s] != '/' && Match(p + 1, s + 1);
            else result = s < path.Length && char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(path[s]) && Match(p + 1, s + 1);
            memo[(p, s)] = result;
            return result;
        }
        return Match(0, 0);
    }

    /// <summary>
    /// Takes the first limit characters, backs up to the last newline after position 0, and then
    /// trims trailing whitespace. A single over-long line is cut mid-line. Example: "ab\ncd" with
    /// limit 4 gives "ab".
    /// </summary>
    private static string CutAtLine(string value, int limit, out bool cut)
    {
        cut = value.Length > limit;
        if (!cut) return value;
        var prefix = value[..Math.Max(0, limit)];
        var boundary = prefix.LastIndexOf('\n');
        return (boundary > 0 ? prefix[..boundary] : prefix).TrimEnd();
    }
}

public sealed class UserSettingsLlmProvider : ILLMProvider
{
    private readonly ILLMProvider inner;
    private readonly GarneTo.Api.Core.Agent.Models.ModelProviderRegistry? registry;
    /// <summary>
    /// Maps a connection id to the provider that serves it; Apply uses it only when the selected
    /// connection differs from the current one.
    /// </summary>
    private readonly Func<string, ILLMProvider>? providerForConnection;
    private readonly string? currentConnectionId;
    private readonly UserInstructionsComposer? instructionsComposer;

    public UserSettingsLlmProvider(ILLMProvider inner, GarneTo.Api.Core.Agent.Models.ModelProviderRegistry? registry = null, Func<string, ILLMProvider>? providerForConnection = null, string? currentConnectionId = null, UserInstructionsComposer? instructionsComposer = null)
    { this.inner = inner; this.registry = registry; this.providerForConnection = providerForConnection; this.currentConnectionId = currentConnectionId; this.instructionsComposer = instructionsComposer; }
    internal ILLMProvider Inner => inner;

    public string GetModel() => inner.GetModel();

    public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    { var applied = Apply(request); return applied.Provider.ExecuteAsync(applied.Request, cancellationToken); }

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    { var applied = Apply(request); return applied.Provider.ExecuteStreamAsync(applied.Request, cancellationToken); }

    internal (ILLMProvider Provider, LlmExecutionRequest Request) Apply(LlmExecutionRequest request)
    {
        var ambient = ModelSettingsAmbientContext.Current;
        // Without ambient settings the request passes through unchanged to the inner provider.
        if (ambient is null) return (inner, request);
        var role = ByokRoleMap.Resolve(request.Capability);
        var settings = ambient.Settings;
        var selected = settings.UseRoleModels && settings.Roles.TryGetValue(role, out var roleModel)
            ? Merge(settings.Default, roleModel) : settings.Default;
        // Overrides the model only in BYOK mode with a non-blank model id; otherwise the request's
        // model stays.
        var model = ambient.IsByok && !string.IsNullOrWhiteSpace(selected.ModelId) ? selected.ModelId!.Trim() : request.Model;
        var modelLimit = ResolveModelLimit(model, selected.CustomModel);
        // A configured cap never lowers the request's own cap, while the model limit caps both.
        // Example: request 4,000, setting 8,000, model limit 6,000 gives min(6000, max(4000,
        // 8000)) = 6000. With no known limit, int.MaxValue leaves the larger value in place.
        var maxTokens = ambient.IsByok && selected.MaxOutputTokens is int token
            ? Math.Min(modelLimit ?? int.MaxValue, Math.Max(request.MaxCompletionTokens ?? 0, token))
            : request.MaxCompletionTokens;
        var effort = request.ThinkingLevel;
        if (ambient.IsByok && !string.IsNullOrWhiteSpace(selected.ReasoningEffort))
            effort = ThinkingLevelParser.Parse(selected.ReasoningEffort, request.ThinkingLevel ?? ThinkingLevel.Medium);
        var temperature = request.Temperature;
        // The "write" role always keeps the request's temperature.
        if (ambient.IsByok && role != "write" && selected.Temperature.HasValue) temperature = selected.Temperature;
        var messages = request.Messages;
        // Assemble the user instructions and insert them into the system
        // content ahead of the output-format contract. Workspace files are
        // only read for the task's own workspace; the json_repair contract is
        // never mixed with user prose.
        var instructions = (instructionsComposer ?? new UserInstructionsComposer()).Compose(ambient, role, request.Capability);
        if (!string.IsNullOrWhiteSpace(instructions.Block))
        {
            messages = AddInstructionsBeforeContract(request.Messages, instructions.Block);
            // The callback reports sources and cut detail only when a block was actually inserted.
            ambient.InstructionsApplied?.Invoke(instructions.Sources, instructions.Detail);
        }
        // Each tuning value is either overridden or copied from the request, because WithOverrides
        // replaces all of them.
        var applied = request.WithOverrides(model, maxTokens, temperature, effort, messages);
        var connectionId = selected.ConnectionId?.Trim();
        // Stays on the inner provider when not in BYOK mode, when no connection is set, or when
        // the connection equals the current id (or the ambient default id when no current id was
        // given).
        if (!ambient.IsByok || string.IsNullOrWhiteSpace(connectionId)
            || string.Equals(connectionId, currentConnectionId ?? ambient.DefaultProviderId, StringComparison.OrdinalIgnoreCase))
            return (inner, applied);
        // Falls back to the inner provider when no factory was supplied or the factory returns
        // null.
        return (providerForConnection?.Invoke(connectionId) ?? inner, applied);
    }

    /// <summary>
    /// A positive custom-model limit wins. Otherwise the first registry profile whose model id
    /// matches case-insensitively and has a positive limit is used; if neither exists the result is
    /// null.
    /// </summary>
    private int? ResolveModelLimit(string model, AgentCustomModelInfo? custom)
    {
        if (custom?.MaxOutputTokens > 0) return custom.MaxOutputTokens;
        return registry?.GetProfiles().FirstOrDefault(profile => string.Equals(profile.ModelId, model, StringComparison.OrdinalIgnoreCase))?.MaxOutputTokens is > 0 and var value ? value : null;
    }

    /// <summary>
    /// Each field takes the role's value and falls back to the default's value when the role's is
    /// null.
    /// </summary>
    private static AgentRoleModel Merge(AgentRoleModel defaults, AgentRoleModel role) => new()
    { ConnectionId = role.ConnectionId ?? defaults.ConnectionId, ModelId = role.ModelId ?? defaults.ModelId,
      CustomModel = role.CustomModel ?? defaults.CustomModel,
      MaxOutputTokens = role.MaxOutputTokens ?? defaults.MaxOutputTokens, ReasoningEffort = role.ReasoningEffort ?? defaults.ReasoningEffort,
      Temperature = role.Temperature ?? defaults.Temperature, RoleInstructions = role.RoleInstructions ?? defaults.RoleInstructions };

    // Placed at the START of the last system message, ahead of the
    // output-format contract it carries; without a system message a new one
    // is inserted first.
    private static IReadOnlyList<PromptMessage> AddInstructionsBeforeContract(IReadOnlyList<PromptMessage> messages, string block)
    {
        // Works on a copy, so the caller's list is not modified. The rebuilt message keeps its
        // Parts and Sections, with the block and a blank line placed before the original content.
        var values = messages.ToList();
        var index = values.FindLastIndex(message => message.Role.Equals("system", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            values.Insert(0, new PromptMessage { Role = "system", Content = block });
            return values;
        }
        var message = values[index];
        values[index] = new PromptMessage
        {
            Role = message.Role,
            Content = $"{block}\n\n{message.Content}",
            Parts = message.Parts,
            Sections = message.Sections,
        };
        return values;
    }
}
