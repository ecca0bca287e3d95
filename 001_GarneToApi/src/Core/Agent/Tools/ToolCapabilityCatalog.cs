/*
 * Builds, once at construction, a fixed list of capability descriptors from the registered tools
 * and answers lookups by group or by name, ignoring case. Describe classifies each tool by its
 * name alone; a name it can't place yields null and is dropped, and when two tools share a name
 * ignoring case, the first one kept wins.
 */
namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>
/// Describes the registered agent tools by name. The group follows the tool's family (file read,
/// search, write, terminal, git, build, test); a tool of no known family is left out, so modes
/// refuse it.
/// </summary>
public sealed class ToolCapabilityCatalog : IToolCapabilityCatalog
{
    /// <summary>
    /// Git tools outside this set are described as able to write.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyGitTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "GitStatus", "GitDiff", "GitLog", "GitShow", "GitBranch"
    };

    private readonly IReadOnlyList<ToolCapabilityDescriptor> _descriptors;

    public ToolCapabilityCatalog(IEnumerable<IAgentTool> tools)
    {
        _descriptors = tools
            .Select(tool => Describe(tool))
            .OfType<ToolCapabilityDescriptor>()
            .DistinctBy(descriptor => descriptor.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<ToolCapabilityDescriptor> GetAll() => _descriptors;

    public IReadOnlyList<ToolCapabilityDescriptor> GetByGroup(string group)
        => _descriptors.Where(descriptor => string.Equals(descriptor.Group, group, StringComparison.OrdinalIgnoreCase)).ToArray();

    public ToolCapabilityDescriptor? GetByName(string name)
        => _descriptors.FirstOrDefault(descriptor => string.Equals(descriptor.Name, name, StringComparison.OrdinalIgnoreCase));

    private static ToolCapabilityDescriptor? Describe(IAgentTool tool)
    {
        var name = tool.ToolName;
        // Arms are tried in order and the fixed names compare case-sensitively: GitRunCommand
        // lands in git, not terminal, because the git arm comes first, while a tool named readfile
        // matches no fixed name, passes the later tests and is dropped.
        var (group, writes) = name switch
        {
            "ReadFile" or "ListFiles" or "GetFileHash" or "GetFileDiff" => ("read", false),
            "SearchFiles" => ("search", false),
            "WriteFile" => ("write", true),
            _ when name.StartsWith("Git", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "git", StringComparison.OrdinalIgnoreCase)
                => ("git", !ReadOnlyGitTools.Contains(name)),
            _ when name.Contains("Command", StringComparison.OrdinalIgnoreCase) => ("terminal", true),
            _ when name.EndsWith("Test", StringComparison.OrdinalIgnoreCase) => ("test", false),
            "DotNetBuild" or "NpmInstall" or "NpmBuild" or "TypeScriptCheck" or "ESLint" => ("build", false),
            _ => (string.Empty, false)
        };

        return group.Length == 0 ? null : new ToolCapabilityDescriptor(name, group, writes);
    }
}
