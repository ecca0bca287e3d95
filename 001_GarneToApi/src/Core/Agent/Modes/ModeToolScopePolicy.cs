using GarneTo.Api.Core.Agent.Tools;

namespace GarneTo.Api.Core.Agent.Modes;

/// <summary>
/// The tool groups allowed for a mode.
/// </summary>
public sealed record ModeToolScopePolicyRecord
{
    public string Mode { get; init; } = string.Empty;
    public IReadOnlySet<string> AllowedToolGroups { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Evaluates whether a tool is allowed for a given mode based on the mode's declared tool groups.
/// </summary>
public sealed class ModeToolScopePolicy : IModeToolScopePolicy
{
    private readonly ModeRegistry _modeRegistry;
    private readonly IToolCapabilityCatalog _toolCatalog;

    public ModeToolScopePolicy(ModeRegistry modeRegistry, IToolCapabilityCatalog toolCatalog)
    {
        _modeRegistry = modeRegistry;
        _toolCatalog = toolCatalog;
    }

    /// <summary>
    /// Returns true if the given tool is allowed under the specified mode.
    /// An unknown mode or unknown tool returns false (fail-closed).
    /// </summary>
    public bool IsAllowed(string mode, string toolName)
    {
        var allowedGroups = GetAllowedGroups(mode);
        // An unknown mode, or a mode declaring no groups, denies every tool.
        if (allowedGroups.Count == 0)
            return false;

        var descriptor = _toolCatalog.GetByName(toolName);
        if (descriptor is null)
            return false;

        // The tool's group must be declared by the mode; this check alone would still pass a
        // writing tool in a read-only group.
        if (!allowedGroups.Contains(descriptor.Group))
            return false;

        // Gate write/edit mutations at the mode boundary for modes without write permission.
        var hasWritePermission = allowedGroups.Contains("write") || allowedGroups.Contains("edit");
        // Catches tools in a permitted group such as git that can still mutate, e.g. investigate
        // with only read, search and git cannot run a write-capable git tool.
        if (!hasWritePermission && descriptor.SupportsWrite)
            return false;

        return true;
    }

    /// <summary>
    /// Returns the set of allowed tool groups for a mode, or an empty set for unknown modes.
    /// </summary>
    public IReadOnlySet<string> GetAllowedGroups(string mode)
    {
        var modeConfig = _modeRegistry.TryGet(mode);
        if (modeConfig is null)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return new HashSet<string>(modeConfig.ToolGroups, StringComparer.OrdinalIgnoreCase);
    }
}
