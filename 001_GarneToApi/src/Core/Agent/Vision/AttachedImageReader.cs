/*
 * Picks a provider and model that can read images, then sends the images to that model to get a
 * plain-text description. The instance ResolveRoute first asks the model router for the vision
 * stage. For own-key runs, when no router is present, or when routing finds nothing, it falls back
 * to the static ResolveRoute. That method resolves the run's provider and looks up a model in the
 * VisionModelFor map. ReadAsync drops empty images, resolves the route, builds a single
 * system-plus-user request with text and image parts, and runs it on a provider created for that
 * route. It returns the text, or null on most failures; the one exception it rethrows is exhausted
 * managed credits.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent.Vision;

/// <summary>
/// Available false means no model could be found. Capability stays null for own-key routes built
/// from the static map.
/// </summary>
public readonly record struct VisionRoute(
    bool Available,
    string ProviderId,
    string ModelId,
    string? Capability = null)
{
    public static VisionRoute Unavailable => new(false, string.Empty, string.Empty, null);
}

public sealed class AttachedImageReader : IAttachedImageReader
{
    internal const string VisionStage = "vision";
    // Used by the static map when no routed model is available.
    private const string GeminiVisionModelId = "gemini-flash";

    private const string DefaultQuestion =
        "Describe this image precisely and factually. Transcribe any error messages, " +
        "stack traces, and visible code verbatim; note file names, line numbers, and UI state.";

    private const string SystemPrompt =
        "You are a vision assistant for a coding agent. Describe the attached image " +
        "precisely and factually. Transcribe any error messages and stack traces VERBATIM; " +
        "note visible code, file names, line numbers, and UI state. " +
        "Do not attempt to solve the problem — only report what is visible.";

    private readonly ILLMProviderFactory _providerFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<AttachedImageReader> _logger;
    /// <summary>
    /// Read through CurrentValue on every call, so a changed vision model setting takes effect
    /// without building a new reader.
    /// </summary>
    private readonly IOptionsMonitor<DeepSeekOptions>? _deepSeek;
    // Resolves the vision model from cloud-synced routing config instead of the
    // hardcoded map; the map stays as the fallback when routing has no model.
    private readonly Core.Agent.Models.ModelRouter? _modelRouter;

    public AttachedImageReader(
        ILLMProviderFactory providerFactory,
        Microsoft.Extensions.Logging.ILogger<AttachedImageReader> logger,
        IOptionsMonitor<DeepSeekOptions>? deepSeekOptions = null,
        Core.Agent.Models.ModelRouter? modelRouter = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
        _deepSeek = deepSeekOptions;
        _modelRouter = modelRouter;
    }

    /// <summary>
    /// Resolves the vision model: prefer the cloud-synced routing config (the
    /// model assigned to the <c>vision</c> stage), falling back to the static
    /// <see cref="VisionModelFor"/> map when routing has no model for the stage.
    /// Own-key runs keep using the user's run provider.
    /// </summary>
    public VisionRoute ResolveRoute(bool useOwnKey, string? providerId)
    {
        // Own-key runs skip routing entirely and always go through the static map with the run's
        // provider.
        if (!useOwnKey && _modelRouter is not null)
        {
            var routed = _modelRouter.Route(new Core.Agent.Models.ModelRouteRequest(
                VisionStage,
                new[] { Core.Agent.Models.ModelCapability.VisionAnalysis }));

            // A route is used only if it succeeded and names both a provider and a model. Any
            // other outcome is logged and falls through to the static path.
            if (routed.Succeeded && !string.IsNullOrWhiteSpace(routed.ModelId)
                && !string.IsNullOrWhiteSpace(routed.Provider))
            {
                return new VisionRoute(true, routed.Provider, routed.ModelId, VisionCapability);
            }

            _logger.LogWarning(
                "No model is routed for the vision stage ({Reason}); reading with the run's own provider instead.",
                routed.FailureReason ?? "no route");
        }

        var deepSeekModel = _deepSeek?.CurrentValue.VisionModel;
        return ResolveRoute(useOwnKey, providerId, deepSeekModel);
    }

    /// <summary>
    /// The capability tag is derived from the stage name, so it matches the tag that routing uses
    /// for the same stage.
    /// </summary>
    private static string VisionCapability => StageCapabilityMap.ForStage(VisionStage);

    public static VisionRoute ResolveRoute(bool useOwnKey, string? providerId, string? deepSeekVisionModel = null)
    {
        // The requested provider goes through the shared selection resolver, with local execution
        // off and the Fast profile, so the map is keyed by the provider a normal run would use. A
        // null providerId is passed on as empty.
        var resolvedProvider = LlmProviderSelectionResolver.Resolve(
            useLocal: false,
            profile: LlmExecutionProfile.Fast,
            requested: new AgentProviderSelection { ProviderId = providerId ?? string.Empty, UseOwnKey = useOwnKey }).ProviderId;
        var model = VisionModelFor(resolvedProvider, deepSeekVisionModel);
        // If the map has no model, the route is Unavailable. Own-key routes carry no capability
        // tag.
        return string.IsNullOrWhiteSpace(model)
            ? VisionRoute.Unavailable
            : new VisionRoute(true, resolvedProvider, model, useOwnKey ? null : VisionCapability);
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, and unknown provider ids map to null.
    /// For the entry that reads the options value, a null setting gives the built-in default model.
    /// A blank setting gives null, which turns vision off for that provider. Any other value is
    /// trimmed, so " m1 " becomes "m1".
    /// </summary>
    internal static string? VisionModelFor(string? providerId, string? deepSeekVisionModel = null) => providerId!.ToLowerInvariant() switch
    {
        "gemini" => GeminiVisionModelId,
        "qwen" => "qwen3-vl",
        "deepseek" => deepSeekVisionModel is null
            ? "deepseek-vision"
            : string.IsNullOrWhiteSpace(deepSeekVisionModel)
                ? null
                : deepSeekVisionModel.Trim(),
        _ => null
    };

    public async Task<string?> ReadAsync(
        IReadOnlyList<AgentImageAttachment> images,
        bool useOwnKey,
        string? providerId,
        TaskType taskType,
        string? question,
        CancellationToken cancellationToken)
    {
        // A null list is treated as empty, and images with blank Base64 are dropped. With nothing
        // left, the method returns before any route is resolved.
        var usable = (images ?? Array.Empty<AgentImageAttachment>())
            .Where(image => !string.IsNullOrWhiteSpace(image.Base64))
            .ToArray();
        if (usable.Length == 0)
        {
            return null;
        }

        // This two-argument call binds to the instance overload, so routing is tried before the
        // static map.
        var route = ResolveRoute(useOwnKey, providerId);
        if (!route.Available)
        {
            _logger.LogInformation(
                "Attached image not read: no vision-capable model for provider {ProviderId}.",
                string.IsNullOrWhiteSpace(providerId) ? "<none>" : providerId);
            return null;
        }

        // The user text is sent both as the message Content and as the first part. Image parts
        // follow in their original order, with image/png used when the MIME type is blank.
        var userText = string.IsNullOrWhiteSpace(question) ? DefaultQuestion : question;
        var parts = new List<PromptContentPart> { PromptContentPart.FromText(userText) };
        foreach (var image in usable)
        {
            parts.Add(PromptContentPart.FromImage(
                image.Base64,
                string.IsNullOrWhiteSpace(image.MimeType) ? "image/png" : image.MimeType));
        }

        // Output is plain text with thinking off and a cap of 2048 completion tokens. The model
        // and capability come from the resolved route.
        var execution = new LlmExecutionRequest
        {
            TaskType = taskType,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "agent.attached_image.v1",
            Messages = new[]
            {
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage { Role = "user", Content = userText, Parts = parts }
            },
            ResponseFormat = LlmResponseFormat.PlainText,
            Profile = LlmExecutionProfile.Fast,
            Model = route.ModelId,
            Capability = route.Capability,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = 2048
        };

        try
        {
            // A provider is created on every call for the route's provider and model.
            var provider = _providerFactory.Create(new LlmProviderSelection(
                route.ProviderId,
                LlmExecutionProfile.Fast,
                route.ModelId,
                false));

            var response = await provider.ExecuteAsync(execution, cancellationToken);
            // Both an unsuccessful response and blank text yield null. FailureType is logged when
            // it is present.
            if (!response.Success || string.IsNullOrWhiteSpace(response.TextContent))
            {
                _logger.LogWarning(
                    "Attached image could not be described. provider={ProviderId} reason={Reason}",
                    route.ProviderId,
                    response.FailureType ?? "no description returned");
                return null;
            }

            _logger.LogInformation(
                "Attached image read. provider={ProviderId} model={ModelId} images={Count} useOwnKey={UseOwnKey}",
                route.ProviderId,
                route.ModelId,
                usable.Length,
                useOwnKey);
            // The text is returned untrimmed; AttachedImageContext trims it before storing it.
            return response.TextContent;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Exhausted credits must reach the caller instead of being swallowed.
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation included, is logged and turned into null, so the
            // caller continues without a description.
            _logger.LogWarning(ex, "Attached image vision call failed. provider={ProviderId}", route.ProviderId);
            return null;
        }
    }
}
