/*
 * Declares the capability and access-tier vocabularies, and the contract a model provider
 * implements to report whether it is available and which model profiles it offers.
 */
namespace GarneTo.Api.Core.Agent.Models;

public enum ModelCapability
{
    Reasoning,
    Coding,
    Json,
    ToolDecision,
    Vision,
    Embeddings,
    Local,
    Api,
    TextGeneration,
    Streaming,
    Chat,
    Agentic,
    CodePatch,
    StructuredOutput,
    LongContext,
    VisionAnalysis,
}

public enum AccessTier
{
    Free,
    Paid,
    Byok,
    Standard,
    ByokExternal,
}

public interface IModelProvider
{
    /// <summary>Provider identity used by routing/cost telemetry.</summary>
    string ProviderName { get; }

    ValueTask<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a read-only list, so callers cannot add or remove profiles through it.
    /// </summary>
    IReadOnlyList<ModelProfile> GetProfiles();
}
