/*
 * Decides whether an agent tool call may run without prompting, returning either Allow with the
 * rule that allowed it or Ask. A static catalog maps tool names, ignoring case, to declarations
 * carrying action categories and irreversible, always-allowed and workspace-bounded flags, and
 * unknown names fall back to the Other category. Decide takes the approval settings, the session's
 * category and scope grants, the tool's declaration and the concrete request, and applies its
 * checks in a fixed order: forced prompts first, then always-allowed tools, unclassified parts,
 * autonomous mode, high risk, and finally per-part grants and settings. The two trailing records
 * carry an external approval request and a decision on it.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Approval;

public static class AgentToolCatalog
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Read_File" resolves to the read_file declaration;
    /// generate_image is the only entry declaring two categories, Network and WriteFile.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AgentToolDeclaration> Declarations =
        new Dictionary<string, AgentToolDeclaration>(StringComparer.OrdinalIgnoreCase)
        {
            ["list_files"] = Tool("list_files", ActionCategory.ReadFile, workspaceBounded: true),
            ["search_files"] = Tool("search_files", ActionCategory.ReadFile, workspaceBounded: true),
            ["read_file"] = Tool("read_file", ActionCategory.ReadFile),
            ["get_file_summary"] = Tool("get_file_summary", ActionCategory.ReadFile),
            ["get_symbols"] = Tool("get_symbols", ActionCategory.ReadFile, workspaceBounded: true),
            ["find_route_handler"] = Tool("find_route_handler", ActionCategory.ReadFile, workspaceBounded: true),
            ["find_declaration"] = Tool("find_declaration", ActionCategory.ReadFile, workspaceBounded: true),
            ["find_references"] = Tool("find_references", ActionCategory.ReadFile, workspaceBounded: true),
            ["recall_conversation"] = Tool("recall_conversation", ActionCategory.ReadFile, alwaysAllowed: true),
            ["query_data"] = Tool("query_data", ActionCategory.ReadFile),
            ["powershell_command"] = Tool("powershell_command", ActionCategory.RunCommand),
            ["run_probe"] = Tool("run_probe", ActionCategory.RunCommand),
            ["start_background_command"] = Tool("start_background_command", ActionCategory.RunCommand),
            ["read_background_output"] = Tool("read_background_output", ActionCategory.RunCommand, alwaysAllowed: true),
            ["wait_for_background_output"] =
                Tool("wait_for_background_output", ActionCategory.RunCommand, alwaysAllowed: true),
            ["list_background_commands"] =
                Tool("list_background_commands", ActionCategory.RunCommand, alwaysAllowed: true),
            ["stop_background_command"] = Tool("stop_background_command", ActionCategory.RunCommand, alwaysAllowed: true),
            ["write_harness_file"] = Tool("write_harness_file", ActionCategory.WriteFile, alwaysAllowed: true),
            ["web_search"] = Tool("web_search", ActionCategory.Network),
            ["web_fetch"] = Tool("web_fetch", ActionCategory.Network),
            ["mcp_list_tools"] = Tool("mcp_list_tools", ActionCategory.Mcp, alwaysAllowed: true),
            ["mcp_call_tool"] = Tool("mcp_call_tool", ActionCategory.Mcp),
            ["analyze_image"] = Tool("analyze_image", ActionCategory.ReadFile, alwaysAllowed: true),
            ["generate_image"] = Tool("generate_image", [ActionCategory.Network, ActionCategory.WriteFile]),
            ["apply_patch"] = Tool("apply_patch", ActionCategory.WriteFile),
            ["write_file"] = Tool("write_file", ActionCategory.WriteFile),
            ["edit_file"] = Tool("edit_file", ActionCategory.WriteFile),
            ["create_file"] = Tool("create_file", ActionCategory.WriteFile),
            ["modify_file"] = Tool("modify_file", ActionCategory.WriteFile),
            ["append_file"] = Tool("append_file", ActionCategory.WriteFile),
            ["delete_file"] = Tool("delete_file", ActionCategory.WriteFile, irreversible: true),
            ["run_command"] = Tool("run_command", ActionCategory.RunCommand),
            ["git"] = Tool("git", ActionCategory.Git),
            ["git_push"] = Tool("git_push", ActionCategory.Git, irreversible: true),
            ["deploy"] = Tool("deploy", ActionCategory.Deploy, irreversible: true),
            ["publish"] = Tool("publish", ActionCategory.Deploy, irreversible: true)
        };

    /// <summary>
    /// Never returns null: an unknown name yields a declaration with only Other and every flag
    /// false, so it is neither always-allowed nor irreversible.
    /// </summary>
    public static AgentToolDeclaration Get(string tool)
    {
        return Declarations.TryGetValue(tool, out var declaration)
            ? declaration
            : new AgentToolDeclaration(tool, [ActionCategory.Other], false, false, false);
    }

    /// <summary>
    /// Wraps the single category in a one-element list and delegates to the list overload.
    /// </summary>
    private static AgentToolDeclaration Tool(string name, ActionCategory category, bool irreversible = false, bool alwaysAllowed = false, bool workspaceBounded = false)
    {
        return Tool(name, [category], irreversible, alwaysAllowed, workspaceBounded);
    }

    private static AgentToolDeclaration Tool(string name, IReadOnlyList<ActionCategory> categories, bool irreversible = false, bool alwaysAllowed = false, bool workspaceBounded = false)
    {
        return new AgentToolDeclaration(name, categories, irreversible, alwaysAllowed, workspaceBounded);
    }
}

/// <summary>
/// Allow records which rule granted permission so callers can report it; Ask carries no data.
/// </summary>
public abstract record GateOutcome
{
    public sealed record Allow(AllowedBy By) : GateOutcome;

    public sealed record Ask : GateOutcome;
}

public static class ApprovalDecision
{
    public static GateOutcome Decide(
        ApprovalSettings settings,
        IReadOnlySet<(ActionCategory Category, ActionScope Scope)> grants,
        AgentToolDeclaration tool,
        ActionRequest action)
    {
        // These three request conditions force a prompt ahead of every other rule, including
        // always-allowed tools and autonomous mode.
        if (action.Offer || action.ProbeScope is not null || action.RequiresExplicitApproval)
        {
            return new GateOutcome.Ask();
        }

        // The flag comes from the tool's declaration, not the request, so read_background_output
        // runs even when every setting is false.
        if (tool.AlwaysAllowed)
        {
            return new GateOutcome.Allow(AllowedBy.AlwaysAllowedTool);
        }

        // Unclassified parts always prompt, even in autonomous mode; the request's parts are
        // checked here, not the declaration's categories.
        if (action.Parts.Any(part => part.Category == ActionCategory.Other))
        {
            return new GateOutcome.Ask();
        }

        if (settings.Autonomous)
        {
            // Risk level is not consulted in this branch, so a high-risk action is allowed here
            // unless it is a hard stop.
            return IsHardStop(action)
                ? new GateOutcome.Ask()
                : new GateOutcome.Allow(AllowedBy.Autonomous);
        }

        // High risk is never auto-allowed below autonomous, grants included.
        if (action.Risk == ActionRisk.High)
        {
            return new GateOutcome.Ask();
        }

        // These flags record which source covered the parts and pick the AllowedBy value below.
        var grantCovers = false;
        var settingCovers = false;

        foreach (var part in action.Parts)
        {
            // A grant must match the exact category and scope pair: a ReadFile grant for Workspace
            // does not cover ReadFile outside the workspace.
            if (grants.Contains((part.Category, part.Scope)))
            {
                grantCovers = true;
                continue;
            }

            // One uncovered part makes the whole action ask; partial coverage never allows.
            if (!SettingCovers(settings, action, part))
            {
                return new GateOutcome.Ask();
            }

            settingCovers = true;
        }

        // Both flags stay false only when Parts is empty, so an action with no parts asks instead
        // of being allowed by default.
        if (!grantCovers && !settingCovers)
        {
            return new GateOutcome.Ask();
        }

        // Example: a ReadFile/Workspace part matched by a grant plus a Network part covered by
        // settings.Network yields Mixed.
        var by = (grantCovers, settingCovers) switch
        {
            (true, true) => AllowedBy.Mixed,
            (true, false) => AllowedBy.SessionGrant,
            _ => AllowedBy.Setting
        };

        return new GateOutcome.Allow(by);
    }

    /// <summary>
    /// Looks at every part, but irreversibility is taken from the whole action or the catalog's
    /// declaration of its tool, so an irreversible write anywhere makes all Git parts a hard stop.
    /// </summary>
    internal static bool IsHardStop(ActionRequest action)
    {
        // Example: delete_file is irreversible in the catalog, so a delete inside the workspace is
        // not a hard stop but one outside it is.
        var irreversible = action.Irreversible || AgentToolCatalog.Get(action.Tool).Irreversible;
        return action.Parts.Any(part =>
            part.Category == ActionCategory.Deploy
            || (part.Category == ActionCategory.Git && irreversible)
            || (part.Category == ActionCategory.WriteFile
                && irreversible
                && part.Scope != ActionScope.Workspace));
    }

    /// <summary>
    /// Returns false for any category and scope combination without a matching arm, so such parts
    /// can only be covered by a grant.
    /// </summary>
    private static bool SettingCovers(ApprovalSettings settings, ActionRequest action, ActionPart part)
    {
        // WriteFile with a scope other than Workspace or OutsideWorkspace falls to false;
        // SafeCommands needs ModelDeclaredSafe to be exactly true, so null counts as unsafe; Git
        // is covered only when neither the request nor the catalog marks it irreversible, so
        // settings.Git never covers git_push, and Deploy parts are never covered by a setting.
        return part.Category switch
        {
            ActionCategory.ReadFile => part.Scope == ActionScope.Workspace
                ? settings.ReadFiles
                : settings.ReadFilesOutsideWorkspace,
            ActionCategory.WriteFile when part.Scope == ActionScope.Workspace => settings.EditFiles,
            ActionCategory.WriteFile when part.Scope == ActionScope.OutsideWorkspace => settings.EditFilesOutsideWorkspace,
            ActionCategory.RunCommand => settings.AllCommands
                || (settings.SafeCommands && action.ModelDeclaredSafe == true),
            ActionCategory.Network => settings.Network,
            ActionCategory.Mcp => settings.Mcp,
            ActionCategory.Git when !action.Irreversible && !AgentToolCatalog.Get(action.Tool).Irreversible => settings.Git,
            _ => false
        };
    }
}

/// <summary>
/// Every permission flag defaults to false, so a fresh instance makes Decide ask for anything not
/// always-allowed or granted, while Version starts at 1 and NotifyWhenWaiting at true.
/// </summary>
public sealed record ApprovalSettings
{
    public int Version { get; init; } = 1;
    public bool Autonomous { get; init; }
    public bool ReadFiles { get; init; }
    public bool ReadFilesOutsideWorkspace { get; init; }
    public bool EditFiles { get; init; }
    public bool EditFilesOutsideWorkspace { get; init; }
    public bool SafeCommands { get; init; }
    public bool AllCommands { get; init; }
    public bool Network { get; init; }
    public bool Mcp { get; init; }
    public bool Git { get; init; }
    public bool NotifyWhenWaiting { get; init; } = true;
}

/// <summary>
/// Arguments stays a raw JsonElement, so its shape depends on the tool named in Tool.
/// </summary>
public sealed record ExternalActionApprovalRequest(
    string ConversationId,
    string ExperienceMode,
    string Tool,
    JsonElement Arguments,
    string Payload);

/// <summary>
/// Grant defaults to "once" and Feedback to null when the caller sends only a decision.
/// </summary>
public sealed record ExternalActionDecisionRequest(string Decision, string Grant = "once", string? Feedback = null);
