namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>What a registered tool can do: its mode tool group and whether it can change files.</summary>
public sealed record ToolCapabilityDescriptor(string Name, string Group, bool SupportsWrite);
