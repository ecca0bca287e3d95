namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Holds the DeepSeek API key and pinned endpoint. The key must never appear in the
/// frontend, command audit rows, or log output.
///
/// Four per-purpose profiles (Fast, Reasoning, Structured, StreamingNarration) let each
/// purpose be tuned independently. The FallbackXxx constants are a last-resort safety net
/// used when configuration does not supply a value.
/// </summary>
public sealed class DeepSeekOptions
{
    /// <summary>
    /// Configuration section these options bind from.
    /// </summary>
    public const string SectionName = "DeepSeek";
    public const string FallbackDefaultModel = "deepseek-fast";
    public const string FallbackVisionModel = "deepseek-vision";
    /// <summary>
    /// Fallback context window — "DeepSeek:DefaultContextWindowTokens" from configuration
    /// is the source of truth.
    /// </summary>
    public const int FallbackContextWindowTokens = 1_000_000;

    /// <summary>
    /// Fallback per-request input budget — "DeepSeek:PerRequestBudgetTokens" from
    /// configuration is the source of truth.
    /// </summary>
    public const int FallbackPerRequestBudgetTokens = 65_536;

    /// <summary>
    /// Empty until configuration supplies it; per the class summary it must never reach the
    /// frontend, audit rows or logs.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// The endpoint is pinned to this host unless configuration overrides it.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.deepseek.com/v1";

    /// <summary>Default chat/tool profile used when a DeepSeek request omits "model".</summary>
    public string DefaultModel { get; set; } = FallbackDefaultModel;

    /// <summary>
    /// Inter-chunk gap after which a streaming response is treated as stalled. 0 disables
    /// the inter-chunk timeout.
    /// </summary>
    public int StreamFallbackTimeoutSeconds { get; set; } = 180;

    /// <summary>
    /// Whole-request timeout, separate from the inter-chunk stall timeout above.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// Context window used for any model id without an entry in <c>ModelContextWindows</c>.
    /// </summary>
    public int DefaultContextWindowTokens { get; set; } = FallbackContextWindowTokens;

    /// <summary>
    /// Per-model context window override keyed by DeepSeek model id. Empty by default, so
    /// every model id falls through to <c>DefaultContextWindowTokens</c>.
    /// </summary>
    public Dictionary<string, int> ModelContextWindows { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ceiling for any single request's accumulated token usage.
    /// </summary>
    public int PerRequestBudgetTokens { get; set; } = FallbackPerRequestBudgetTokens;

    /// <summary>
    /// Per-model per-request budget override keyed by model id. Empty by default, so every
    /// model id falls through to <c>PerRequestBudgetTokens</c>.
    /// </summary>
    public Dictionary<string, int> ModelPerRequestBudgets { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Profile for cheap chat/planning/review turns (deepseek-fast).</summary>
    public DeepSeekModelProfileOptions Fast { get; set; } = new()
    {
        Temperature = 0.15,
        MaxCompletionTokens = 8000,
        TopP = 0.9,
    };

    /// <summary>Profile for expensive coding turns (deepseek-reasoning).</summary>
    public DeepSeekModelProfileOptions Reasoning { get; set; } = new()
    {
        Temperature = 0,
        MaxCompletionTokens = 16000,
        TopP = 0.95,
    };

    /// <summary>Profile for full-document generation and other structured-output calls that need
    /// the entire body up front.</summary>
    public DeepSeekModelProfileOptions Structured { get; set; } = new()
    {
        Temperature = 0,
        MaxCompletionTokens = 16000,
        TopP = 0.85,
        EnableStreaming = false,
    };

    /// <summary>Profile for live agent narration only; never authorizes a command by itself.</summary>
    public DeepSeekModelProfileOptions StreamingNarration { get; set; } = new()
    {
        Temperature = 0.2,
        MaxCompletionTokens = 1200,
        TopP = 0.95,
        EnableStreaming = true,
    };

    /// <summary>Thinking-mode wire parameter settings for DeepSeek requests.</summary>
    public DeepSeekThinkingParameterOptions ThinkingParameter { get; set; } = new();

    /// <summary>Dedicated DeepSeek vision model id.</summary>
    public string VisionModel { get; set; } = FallbackVisionModel;

    /// <summary>
    /// Additional model ids that declare native vision capability — consulted on top of
    /// the <c>VisionModel</c> string-equality check by <see cref="IsVisionCapable"/>.
    /// </summary>
    public List<string> VisionCapableModels { get; set; } = new();

    /// <summary>
    /// True when <paramref name="modelId"/> is the configured dedicated vision model
    /// (<c>VisionModel</c>) or one of the additional model ids declared in
    /// <c>VisionCapableModels</c>.
    /// </summary>
    public bool IsVisionCapable(string modelId)
    {
        // Null, empty or whitespace ids are never vision capable, so the Trim below never runs on
        // null.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return false;
        }

        // Trimming both sides, with case ignored, lets " DeepSeek-Vision " match
        // "deepseek-vision".
        var candidate = modelId.Trim();
        // A blank VisionModel is skipped instead of matching a blank id. Blank entries in
        // VisionCapableModels are ignored the same way, so any list entry can grant vision even
        // when VisionModel is empty.
        return (!string.IsNullOrWhiteSpace(VisionModel)
                && string.Equals(candidate, VisionModel.Trim(), StringComparison.OrdinalIgnoreCase))
            || VisionCapableModels.Any(declared => !string.IsNullOrWhiteSpace(declared)
                && string.Equals(candidate, declared.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
