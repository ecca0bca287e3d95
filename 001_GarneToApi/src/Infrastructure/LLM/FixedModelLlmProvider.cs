/*
 * Pins every request sent to an inner ILLMProvider, streaming or not, to one model id, and holds
 * Gemini configuration defaults including model aliases and a lookup from thinking level to token
 * budget.
 */
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Wraps a provider and forces every request onto one fixed model id.
/// </summary>
public sealed class FixedModelLlmProvider : ILLMProvider
{
    private readonly ILLMProvider _inner;
    private readonly string _modelId;

    public FixedModelLlmProvider(ILLMProvider inner, string modelId)
    {
        _inner = inner;
        // A null or whitespace-only id is rejected; otherwise surrounding spaces are trimmed, so "
        // m  " is stored as "m".
        _modelId = !string.IsNullOrWhiteSpace(modelId)
            ? modelId.Trim()
            : throw new ArgumentException("A fixed model id is required.", nameof(modelId));
    }

    /// <summary>
    /// The model is overwritten through WithModel before delegating, so whatever model the caller
    /// set is ignored.
    /// </summary>
    public Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
        => _inner.ExecuteAsync(request.WithModel(_modelId), cancellationToken);

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
        => _inner.ExecuteStreamAsync(request.WithModel(_modelId), cancellationToken);

    public string GetModel() => _modelId;
}

/// <summary>
/// Gemini settings, including the thinking-level-to-budget mapping under
/// ThinkingBudget (None/Low/Medium/High/Max = 0/512/1024/4096/8192).
///
/// Keeping mappings in config lets us retune per-level spend without a code
/// change.
/// </summary>
public sealed class GeminiOptions
{
    public const string SectionName = "Gemini";
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = "https://generativelanguage.googleapis.com";
    public string DefaultModel { get; set; } = "gemini-flash";
    /// <summary>
    /// Case-insensitive keys let an alias such as "Gemini-Flash" match the "gemini-flash" entry.
    /// </summary>
    public Dictionary<string, string> ModelAliases { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gemini-flash"] = "gemini-flash-latest",
        ["gemini-flash-lite"] = "gemini-flash-lite-latest",
    };
    public int RequestTimeoutSeconds { get; set; } = 120;
    public int MaxOutputTokens { get; set; } = 16000;
    public double Temperature { get; set; } = 0.2;
    public double TopP { get; set; } = 0.95;

    /// <summary>
    /// Case-insensitive keys let configured level names match the enum's names regardless of
    /// casing.
    /// </summary>
    public Dictionary<string, int> ThinkingBudget { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["None"] = 0,
        ["Low"] = 512,
        ["Medium"] = 1024,
        ["High"] = 4096,
        ["Max"] = 8192,
    };

    /// <summary>
    /// Looks up the level's name, e.g. a level named High maps to 4096 with the defaults; a name
    /// missing from the dictionary yields 0, the same as None.
    /// </summary>
    public int ResolveThinkingBudget(ThinkingLevel level)
        => ThinkingBudget.TryGetValue(level.ToString(), out var budget) ? budget : 0;
}
