namespace GarneTo.Contracts.Cloud;

/// <summary>Declares whether a provider supports a named capability.</summary>
public sealed record CapabilityDescriptor(string Capability, bool Available, string? Note = null);
