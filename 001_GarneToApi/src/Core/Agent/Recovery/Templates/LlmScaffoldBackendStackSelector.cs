/*
 * Picks the backend stack for a scaffold (dotnet, node or python) with one fast, JSON-only model
 * call that sends a fixed system prompt and the raw objective. Each call opens its own DI scope
 * and resolves the provider factory from it. The reply is used only when it is a JSON object whose
 * "backend" string is a supported stack. Any other reply, and any exception except
 * ManagedCreditsExhaustedException, ends in dotnet with ExplicitlyRequested false. The null
 * selector returns that same default without calling the model.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Templates;

using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

/// <summary>The backend technology picked from the request by one small model call. ExplicitlyRequested is true only when the user NAMED a technology themselves rather than it being inferred from the kind of app. Without a usable answer the stack is dotnet.</summary>
public sealed record ScaffoldBackendStackChoice(string Stack, bool ExplicitlyRequested);

public sealed class LlmScaffoldBackendStackSelector : IScaffoldBackendStackSelector
{
    public const string DefaultStack = "dotnet";
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LlmScaffoldBackendStackSelector>? _logger;

    /// <summary>
    /// The set ignores case, so a reply of "Node" passes the check and is lowercased before it is
    /// returned.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        "dotnet",
        "node",
        "python",
    };

    /// <summary>
    /// The keys named here, "backend" and "explicit", are the ones SelectAsync reads back, so
    /// renaming one here without changing the parsing makes every answer fall back to the default.
    /// </summary>
    private const string SystemPrompt =
        "Read the request and report TWO things about the backend technology. " +
        "First, whether the user named one themselves — set explicit to true ONLY if the request actually asks for a specific backend technology, and false when you are inferring one from the kind of app being built. " +
        "Second, which technology: the one they named if they named one, otherwise the one that best fits the app — dotnet for enterprise and business applications, node for JavaScript/TypeScript products, python for data and ML-oriented applications. " +
        "Return JSON only: {\"backend\":\"dotnet|node|python\",\"explicit\":true|false}.";

    public LlmScaffoldBackendStackSelector(
        IServiceScopeFactory scopeFactory,
        ILogger<LlmScaffoldBackendStackSelector>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<ScaffoldBackendStackChoice> SelectAsync(string objective, CancellationToken cancellationToken = default)
    {
        try
        {
            // The scope is disposed when the try block exits, so the provider resolved from it is
            // only used inside this block.
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "scaffold.backend_stack.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 200,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = objective },
                ],
            }, cancellationToken).ConfigureAwait(false);

            var payload = response.Payload;
            // For example, {"backend":"Python","explicit":"true"} passes these checks and yields
            // stack "python". A backend of "go", a non-string backend or a non-object payload
            // skips to the default return.
            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("backend", out var backend)
                && backend.ValueKind == JsonValueKind.String
                && Supported.Contains(backend.GetString() ?? string.Empty))
            {
                // Only a JSON boolean true counts, so the string "true" or a missing key gives
                // false.
                var explicitlyRequested = payload.TryGetProperty("explicit", out var flag)
                    && flag.ValueKind == JsonValueKind.True;
                return new ScaffoldBackendStackChoice(backend.GetString()!.ToLowerInvariant(), explicitlyRequested);
            }
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion is rethrown so the caller sees it instead of quietly getting the
            // default stack.
            throw;
        }
        catch (Exception ex)
        {
            // All other failures, including provider and cancellation exceptions, are logged and
            // swallowed so stack selection never blocks scaffolding.
            _logger?.LogWarning(ex, "Backend stack selection failed; using the verified .NET default.");
        }

        // Reached both after a logged failure and when the reply was unusable.
        return new ScaffoldBackendStackChoice(DefaultStack, false);
    }
}

public sealed class NullScaffoldBackendStackSelector : IScaffoldBackendStackSelector
{
    public static readonly NullScaffoldBackendStackSelector Instance = new();

    public Task<ScaffoldBackendStackChoice> SelectAsync(string objective, CancellationToken cancellationToken = default)
        => Task.FromResult(new ScaffoldBackendStackChoice(LlmScaffoldBackendStackSelector.DefaultStack, false));
}
