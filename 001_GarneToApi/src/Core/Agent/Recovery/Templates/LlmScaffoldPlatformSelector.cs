/*
 * Decides whether a request targets the web, Android or iOS by sending the objective alone to the
 * model with SystemPrompt and reading a "platform" field from the JSON reply. ReadPlatform
 * extracts the raw string, and Normalize folds it to one of three values, so callers receive only
 * "web", "android" or "ios". Blank input and any failure other than credit exhaustion yield "web".
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Reads the request and decides where it is meant to run.
/// </summary>
/// <remarks>
/// It is asked rather than decided with keywords because "a screen that looks like the Android
/// settings one" and "an app for my phone" look identical on the surface and are opposite intents.
/// One fast-profile, non-thinking call with no history.
/// </remarks>
public sealed class LlmScaffoldPlatformSelector : IScaffoldPlatformSelector
{
    /// <summary>
    /// Internal, so it is visible across the assembly; the three answers it asks for are exactly
    /// the ones Normalize keeps.
    /// </summary>
    internal const string SystemPrompt =
        "Decide which platform the user wants their application to run on. "
        + "Answer 'android' when they want an app installed on an Android phone or tablet — they say "
        + "Android, an Android app, an app for their phone, something on their phone that notifies "
        + "or reminds them, or an APK. "
        + "Answer 'ios' when they specifically want an iPhone or iPad app. "
        + "Answer 'web' for everything else: a website, a web app, a dashboard, a tool in the "
        + "browser, or a 'mobile-friendly' or 'responsive' site — those run in a browser, not as an "
        + "installed phone app. "
        + "Mentioning a platform is not the same as targeting it: 'a page that looks like the "
        + "Android settings screen' is web. "
        + "When the request does not say, answer 'web'. "
        + "Answer with JSON only: {\"platform\":\"web|android|ios\"}.";
    /// <summary>
    /// A new scope is created for each call and disposed when the try block ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LlmScaffoldPlatformSelector>? _logger;

    public LlmScaffoldPlatformSelector(
        IServiceScopeFactory scopeFactory,
        ILogger<LlmScaffoldPlatformSelector>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Every path returns one of the three values Normalize produces, or throws
    /// ManagedCreditsExhaustedException.
    /// </summary>
    public async Task<string> SelectAsync(string objective, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return "web";
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);
            // Unlike the layout selector, the user message carries only the trimmed request with
            // no list of options, and the reply is capped at 100 tokens.
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "scaffold.platform.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 100,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = $"REQUEST:\n{objective.Trim()}" }
                ]
            }, cancellationToken).ConfigureAwait(false);

            // A missing or non-string field gives null, which Normalize turns into "web".
            var platform = Normalize(ReadPlatform(response));
            _logger?.LogInformation("Model selected platform '{Platform}'. objective={Objective}", platform, objective);
            return platform;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion reaches the caller; any other exception, cancellation included,
            // becomes "web".
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Platform selection failed; building for the web.");
            return "web";
        }
    }

    /// <summary>
    /// Trims and lower-cases before matching: " iOS " becomes "ios", "Android" becomes "android",
    /// and null, "windows" or "" all become "web".
    /// </summary>
    internal static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "android" => "android",
            "ios" => "ios",
            _ => "web"
        };

    /// <summary>
    /// Returns the string untrimmed; Normalize handles whitespace and case.
    /// </summary>
    private static string? ReadPlatform(LlmProviderResponse response)
    {
        if (response.Payload.ValueKind != JsonValueKind.Object
            || !response.Payload.TryGetProperty("platform", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
