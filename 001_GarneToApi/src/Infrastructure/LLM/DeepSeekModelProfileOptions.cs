namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Per-purpose DeepSeek API defaults. The FallbackXxx constant is a last-resort safety net
/// used when configuration does not supply a value.
/// </summary>
public sealed class DeepSeekModelProfileOptions
{
    /// <summary>
    /// Last-resort max-output-token ceiling when no "DeepSeek:&lt;profile&gt;:MaxCompletionTokens"
    /// configuration entry exists.
    /// </summary>
    public const int FallbackMaxCompletionTokens = 16000;

    /// <summary>
    /// Empty means no model is set here; this class never fills it in, so the choice of model rests
    /// with the caller.
    /// </summary>
    public string Model { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.2;
    /// <summary>
    /// Starts at the fallback ceiling; each profile in DeepSeekOptions overrides it, e.g. Fast uses
    /// 8000.
    /// </summary>
    public int MaxCompletionTokens { get; set; } = FallbackMaxCompletionTokens;
    public double TopP { get; set; } = 0.95;
    public bool EnableStreaming { get; set; } = true;
}
