namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>Registered capability metadata so composition can prefer backends that advertise the right surface.</summary>
public interface IToolCapabilityCatalog
{
    /// <summary>
    /// All registered descriptors, regardless of group.
    /// </summary>
    IReadOnlyList<ToolCapabilityDescriptor> GetAll();
    IReadOnlyList<ToolCapabilityDescriptor> GetByGroup(string group);
    /// <summary>
    /// Null when no tool is registered under the name.
    /// </summary>
    ToolCapabilityDescriptor? GetByName(string name);
}
