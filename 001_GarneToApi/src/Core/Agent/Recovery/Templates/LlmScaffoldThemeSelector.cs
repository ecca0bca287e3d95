/*
 * SelectAsync first runs the cheap keyword gate AsksForALook and makes no model call when it
 * fails. Otherwise it opens a service scope, asks the provider factory for a provider, and sends
 * one JSON-object request with the fast profile, no thinking and a 300-token cap. It reads the
 * "theme" string from the payload. Any exception other than exhausted managed credits, including a
 * cancellation, is logged and becomes null.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// The app keeps the static light/dark theme unless the request speaks about its look (colours,
/// a brand, a mood). Only then is the model asked, in one cheap call, for the direction to theme
/// it in. Fail-closed: no answer, a failed call or "static" keep the static theme (null).
/// </summary>
public sealed class LlmScaffoldThemeSelector : IScaffoldThemeSelector
{
    /// <summary>
    /// Each word is matched only at a word start, with no closing boundary, so "colorful",
    /// "stylish", "lighting" and "looking" all pass the gate.
    /// </summary>
    private static readonly string[] LookWords =
    [
        "color", "colour", "palette", "theme", "brand", "style", "look", "feel", "mood", "vibe", "aesthetic",
        "dark", "light", "pastel", "neon", "retro", "minimal", "playful", "elegant", "luxury", "corporate",
    ];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<LlmScaffoldThemeSelector>? _logger;

    public LlmScaffoldThemeSelector(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<LlmScaffoldThemeSelector>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<string?> SelectAsync(string objective, CancellationToken cancellationToken = default)
    {
        if (!AsksForALook(objective))
        {
            return null;
        }

        try
        {
            // The scope, and the provider resolved from it, live only for this one call.
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "scaffold.theme.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 300,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = "REQUEST:\n" + objective.Trim() }
                ]
            }, cancellationToken).ConfigureAwait(false);
            // A payload that is not an object, or whose "theme" is missing or not a string, yields
            // null, the same as a "static" answer.
            var theme = response.Payload.ValueKind == JsonValueKind.Object
                && response.Payload.TryGetProperty("theme", out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()?.Trim()
                    : null;
            if (string.IsNullOrWhiteSpace(theme) || string.Equals(theme, "static", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            _logger?.LogInformation("Model chose a theme direction for the scaffold. theme={Theme}", theme);
            return theme;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Exhausted credits are rethrown so that this condition reaches the caller instead of
            // being hidden as a static theme.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Theme selection failed; keeping the static theme.");
            return null;
        }
    }

    internal static bool AsksForALook(string? objective)
        => !string.IsNullOrWhiteSpace(objective)
           && LookWords.Any(word => System.Text.RegularExpressions.Regex.IsMatch(
               objective, $@"\b{word}", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

    private const string SystemPrompt =
        "Someone asked for an application to be built. The app ships with a static light and dark theme. "
        + "Decide whether the request asks for a look that theme cannot show (particular colours, a brand, a mood). "
        + "If it does, describe the theme direction in one short phrase (the palette and the feel). "
        + "If it does not, answer static. "
        + "Answer with JSON only: {\"theme\":\"<phrase or static>\"}.";
}
