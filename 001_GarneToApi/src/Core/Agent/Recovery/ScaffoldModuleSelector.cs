using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>Which halves of an application a request calls for.</summary>
public sealed record ScaffoldModuleSelection(bool Frontend, bool Backend)
{
    /// <summary>
    /// Neither half is wanted (a CLI, a library, a bot). Distinct from the
    /// depth default, which is only when the request says nothing.
    /// </summary>
    public bool IsNeither => !Frontend && !Backend;

    /// <summary>
    /// The fallback when the request expresses no preference.
    ///
    /// Depth-only: PoC and an unspecified depth get frontend-only, since nothing
    /// asked for anything with an API; any other depth gets both halves.
    /// </summary>
    public static ScaffoldModuleSelection FromDepth(string? appDepth)
    {
        if (IsPoc(appDepth))
        {
            return new ScaffoldModuleSelection(Frontend: true, Backend: false);
        }

        // Whitespace-only depth counts as unspecified, so it gets frontend-only like PoC.
        return string.IsNullOrWhiteSpace(appDepth)
            ? new ScaffoldModuleSelection(Frontend: true, Backend: false)
            : new ScaffoldModuleSelection(Frontend: true, Backend: true);
    }

    /// <summary>
    /// PoC is an FE-first mode: its promise is that the user sees a running
    /// app quickly, and an API nobody asked for is scope that delays that.
    ///
    /// Applied to BOTH the explicit answer and the fallback: under PoC the
    /// backend is dropped whatever the request or the model said.
    /// </summary>
    public ScaffoldModuleSelection ConstrainToDepth(string? appDepth)
    {
        // Only the backend is dropped; a PoC answer of backend-only becomes neither.
        return IsPoc(appDepth) ? this with { Backend = false } : this;
    }

    public static bool IsPoc(string? appDepth)
    {
        // Trimmed and case-insensitive, so " PoC " counts.
        return string.Equals(appDepth?.Trim(), "poc", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Decides, from the user's own request, whether the scaffold the build is
/// about to generate needs an API or only screens.
///
/// This runs before the scaffold, so it reads the request, the chosen depth
/// and, when there is one, the design the build follows.
/// </summary>
public interface IScaffoldModuleSelector
{
    /// <param name="designDocument">
    /// The slice being built, when the build is following an approved design or
    /// an attached spec - selecting from the raw request then misreads it.
    /// Null for a build that is not following a design, which selects from the
    /// request alone.
    /// </param>
    Task<ScaffoldModuleSelection> SelectAsync(
        string objective,
        string? appDepth,
        CancellationToken cancellationToken = default,
        string? designDocument = null);
}

/// <summary>
/// Asks a fast model for the halves and falls back to the depth default on any failure or
/// unreadable reply.
/// </summary>
public sealed class LlmScaffoldModuleSelector : IScaffoldModuleSelector
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<LlmScaffoldModuleSelector>? logger;

    private const string SystemPrompt =
        "Decide which halves of an application a request is asking for. " +
        "FRONTEND is the part a person looks at and clicks. BACKEND is an HTTP API and the data behind it. " +
        "Most requests to an app builder are for something with a screen, even when they name no framework — \"a recipe tracker\", \"an expenses dashboard\" — so a request that simply describes an app wants a frontend. " +
        "Answer with backend true only when the app genuinely needs a server of its own: data that outlives the browser, accounts, or work that cannot happen on the client. " +
        "Answer with BOTH false only when the request is explicitly for something with no interface and no server at all — a command-line tool, a library, a script, a bot. " +
        "Honour an exclusion the user states: \"no backend\" means backend false, \"backend only\" or \"just the API\" means frontend false. " +
        "Return JSON only: {\"frontend\":true|false,\"backend\":true|false}.";

    /// <summary>The design rides along so the build selects the halves it is actually about, not the ones its request names.</summary>
    private const int MaxDesignChars = 60_000;

    public LlmScaffoldModuleSelector(IServiceScopeFactory scopeFactory, ILogger<LlmScaffoldModuleSelector>? logger = null)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    public async Task<ScaffoldModuleSelection> SelectAsync(
        string objective,
        string? appDepth,
        CancellationToken cancellationToken = default,
        string? designDocument = null)
    {
        var fallback = ScaffoldModuleSelection.FromDepth(appDepth);
        // With no request text there is nothing to ask the model, so the depth decides.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return fallback;
        }

        try
        {
            // A fresh scope per call lets this singleton-capable class use scoped LLM services
            // without holding them.
            using var scope = scopeFactory.CreateScope();
            // The meaning of the false argument to Create lies with the factory.
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);

            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "scaffold.modules.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 200,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserPrompt(objective, appDepth, designDocument) }
                ]
            }, cancellationToken).ConfigureAwait(false);

            var payload = response.Payload;
            // Both fields must be real JSON booleans; a missing one or a string "true" falls back
            // instead of guessing.
            if (payload.ValueKind == JsonValueKind.Object
                && TryReadBoolean(payload, "frontend", out var frontend)
                && TryReadBoolean(payload, "backend", out var backend))
            {
                // The depth rule is applied after the model, so a PoC build never gets a backend
                // whatever the model said.
                return new ScaffoldModuleSelection(frontend, backend).ConstrainToDepth(appDepth);
            }

            // An answer that cannot be read is not an answer. "Neither" is a
            // legitimate one, so an unreadable answer must fall back to the
            // depth rather than be taken as a decision to build nothing.
            logger?.LogInformation("Scaffold module selection returned no usable answer; using the depth default.");
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Exhausted credits are rethrown so the caller sees them instead of a silent default.
            throw;
        }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Scaffold module selection failed; using the depth default.");
        }

        return fallback;
    }

    /// <summary>
    /// The request is the subject matter, but it is not the whole picture: a
    /// build that follows a design carries it along, and judging from the
    /// request alone can misread it.
    /// </summary>
    internal static string BuildUserPrompt(
        string objective,
        string? appDepth,
        string? designDocument)
    {
        var request = string.IsNullOrWhiteSpace(appDepth)
            ? objective
            : $"{objective}\n\nThe user chose to build this at depth: {appDepth}.";

        if (string.IsNullOrWhiteSpace(designDocument))
        {
            return request;
        }

        // A design over 60,000 characters is cut to its first 60,000 with a marker so the model
        // knows text is missing.
        var design = designDocument.Length <= MaxDesignChars
            ? designDocument
            : designDocument[..MaxDesignChars] + "\n… (design truncated)";

        return request + "\n\nThis build follows the approved design below and covers only the part of it the request asks for. "
            + "Choose the halves THAT PART lives in: a risk in screens or interaction needs the frontend; a risk in data, concurrency, "
            + "integration or business rules needs the backend - and a frontend only when that part needs a screen."
            + $"\n--- DESIGN ---\n{design}\n--- END DESIGN ---";
    }

    private static bool TryReadBoolean(JsonElement payload, string name, out bool value)
    {
        value = false;
        if (!payload.TryGetProperty(name, out var element))
        {
            return false;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            default:
                return false;
        }
    }
}

/// <summary>The depth decides, deterministically.</summary>
public sealed class NullScaffoldModuleSelector : IScaffoldModuleSelector
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullScaffoldModuleSelector Instance = new();

    public Task<ScaffoldModuleSelection> SelectAsync(
        string objective,
        string? appDepth,
        CancellationToken cancellationToken = default,
        string? designDocument = null)
    {
        // Never calls a model; request and design are ignored.
        return Task.FromResult(ScaffoldModuleSelection.FromDepth(appDepth));
    }
}
