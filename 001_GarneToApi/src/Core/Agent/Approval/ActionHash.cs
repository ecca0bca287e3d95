using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>Where an action's data goes: it stays here, or it leaves for an external model provider.</summary>
public enum ActionDataFlow
{
    None,
    ExternalProviderEgress,
}

/// <summary>
/// One use of an action, described for hashing: its category, targets, the endpoint it reaches, the
/// class and provenance of the request behind it, whether it is sensitive, and where its data flows.
/// </summary>
public sealed record ActionUseDescriptor(ActionCategory Category, IReadOnlyList<string> Targets, string? Endpoint,
    string? RequestClass, string? Provenance, bool Sensitive, ActionDataFlow DataFlow);

/// <summary>Hashes (SHA-256, upper-case hex) that bind approvals and evidence to what they were given for.</summary>
public static class ActionHash
{
    public static string Hash(string text) => Verification.PromotionSnapshot.Hash(text);

    public static string Compute(ActionUseDescriptor use) => Hash(System.Text.Json.JsonSerializer.Serialize(use, JsonContracts.Default));
}
