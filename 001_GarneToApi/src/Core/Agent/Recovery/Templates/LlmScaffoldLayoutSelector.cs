/*
 * Picks a whole-screen layout id for a generation request by asking the model once and mapping its
 * answer onto the fixed Catalogue. SelectAsync sends a system prompt and a user prompt that lists
 * every catalogue id and description. The request is a single fast, non-thinking JSON-object call
 * through a provider resolved from a fresh DI scope, and the "layout" string is read from the
 * payload. An answer is accepted only when it matches a catalogue id case-insensitively; blank
 * input, any failure other than credit exhaustion, a missing field or an unknown id all fall back
 * to DefaultLayoutId.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>A screen layout the model may choose.</summary>
/// <param name="Id">The layout id the model answers with.</param>
/// <param name="Description">What the arrangement is and when it fits. The model learns the option
/// from this.</param>
public sealed record ScaffoldLayoutChoice(string Id, string Description);

/// <summary>
/// Asks the model to pick a whole-screen arrangement — navigation position, list/detail split,
/// KPI strip — from the catalogue, based on the request.
/// </summary>
/// <remarks>
/// One cheap call per generation, fail-closed to the default layout.
/// </remarks>
public sealed class LlmScaffoldLayoutSelector : IScaffoldLayoutSelector
{
    /// <summary>
    /// Same id as the first Catalogue entry, so every fallback still returns a listed layout.
    /// </summary>
    private const string DefaultLayoutId = "sidebar-header-content";

    /// <summary>The arrangements the model can choose from.</summary>
    public static readonly IReadOnlyList<ScaffoldLayoutChoice> Catalogue =
    [
        new("sidebar-header-content", "Sidebar, header, content. The standard business-application arrangement; the safest default."),
        new("top-nav-dashboard", "Top navigation only, no sidebar. For apps with a handful of destinations where horizontal space matters."),
        new("sidebar-only", "Sidebar carries navigation and the page title; no separate header bar. Dense, for admin and internal tools."),
        new("split-workspace", "List on the left, detail on the right. Suits CRM, orders, inboxes — pick a record and work on it."),
        new("command-center", "Dashboard-first: a KPI strip above the content. For operations consoles and monitoring.")
    ];

    /// <summary>
    /// Opens a short-lived scope for each call; the provider factory is resolved from that scope,
    /// and the scope is disposed when the try block ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<LlmScaffoldLayoutSelector>? _logger;

    public LlmScaffoldLayoutSelector(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<LlmScaffoldLayoutSelector>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<string?> SelectAsync(string objective, CancellationToken cancellationToken = default)
    {
        // A blank objective gives the model nothing to judge, so no call is made.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return DefaultLayoutId;
        }

        string? chosen;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "scaffold.layout.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 300,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserPrompt(objective) }
                ]
            }, cancellationToken).ConfigureAwait(false);
            // Null when the payload lacks a string "layout"; that null then fails the catalogue
            // match below and ends at the default.
            chosen = ReadLayout(response);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion is the one failure passed on to the caller; every other exception,
            // including cancellation through the token, is logged and turned into the default
            // layout.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Layout selection failed; using the default layout.");
            return DefaultLayoutId;
        }

        // Case-insensitive, so an answer of "Split-Workspace" matches, and the catalogue's own
        // spelling "split-workspace" is what gets returned.
        var match = Catalogue.FirstOrDefault(layout =>
            string.Equals(layout.Id, chosen, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            _logger?.LogInformation("Layout selection returned an unknown id '{Chosen}'; using the default layout.", chosen ?? "<none>");
            return DefaultLayoutId;
        }

        _logger?.LogInformation("Model selected layout '{LayoutId}'. objective={Objective}", match.Id, objective);
        return match.Id;
    }

    /// <summary>
    /// For an objective "  CRM for leads " this yields "REQUEST:\nCRM for leads\n\nLAYOUTS:\n"
    /// followed by one "- id — description" line per catalogue entry, in catalogue order.
    /// </summary>
    private static string BuildUserPrompt(string objective)
    {
        var builder = new StringBuilder();
        builder.Append("REQUEST:\n").Append(objective.Trim()).Append("\n\nLAYOUTS:\n");
        foreach (var layout in Catalogue)
        {
            builder.Append("- ").Append(layout.Id).Append(" — ").Append(layout.Description).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Accepts only an object payload whose "layout" property is a string, so {"layout":42} or a
    /// top-level array gives null; surrounding whitespace is trimmed before matching.
    /// </summary>
    private static string? ReadLayout(LlmProviderResponse response)
    {
        if (response.Payload.ValueKind != JsonValueKind.Object
            || !response.Payload.TryGetProperty("layout", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString()?.Trim();
    }

    /// <summary>
    /// The ids named here must stay among the Catalogue ids, since SelectAsync rejects any answer
    /// not found there.
    /// </summary>
    private const string SystemPrompt =
        "Choose the screen LAYOUT for an application someone has asked to have built. "
        + "This is about how the screen is arranged — navigation position, whether there is a "
        + "list/detail split, whether a KPI strip leads — not about colour. "
        + "If the request states a preference, honour it. "
        + "Otherwise choose the arrangement that suits the work: a list you pick from and act on "
        + "wants split-workspace; a monitoring console wants command-center; a few destinations "
        + "want top-nav-dashboard. When unsure, prefer sidebar-header-content. "
        + "Answer with JSON only: {\"layout\":\"<one id from the list>\"}.";
}
