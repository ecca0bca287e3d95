/*
 * Asks a language model to settle a disagreement between an investigation's concluded edit sites
 * and a different file that the code-writing stage wants to edit. AdjudicateAsync opens a DI scope
 * per call to get a provider, sends the fixed system prompt plus a user prompt built from the
 * objective, concluded paths, proposed path and candidate contents, then reads a "site" field from
 * the JSON reply. The proposed path is returned only when the reply names it; every other outcome
 * yields null, meaning the conclusion stands. Running out of credit is rethrown, and any other
 * exception is logged and becomes null.
 */
using Microsoft.Extensions.DependencyInjection;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// One file the adjudicator may adopt. The content is carried here because the
/// caller already read it while verifying the edit — the adjudicator never has
/// to touch the workspace.
/// </summary>
public sealed record RootCauseCandidate(string Path, string Content);

public sealed class LlmRootCauseContradictionResolver : IRootCauseContradictionResolver
{
    // Generous: truncating the candidate would be truncating the evidence.
    private const int MaxContentCharsPerFile = 4000;

    /// <summary>
    /// The prompt demands a JSON object with a "site" key, which is the exact key ReadSite looks
    /// up, so the two must change together.
    /// </summary>
    private const string SystemPrompt =
        "An investigation concluded where a change belongs. The stage that writes the code disagrees and " +
        "wants to edit a different file it has actually read. Decide which is right, using the file " +
        "contents provided. Adopt the proposed file ONLY when it genuinely owns the behaviour the " +
        "request is about and the concluded files do not. Keep the conclusion when the concluded files " +
        "do own it — a change applied to the wrong file can delete working code, which is worse than " +
        "a change that does not happen. Answer with JSON only: {\"site\":\"<one of the paths given>\"}. " +
        "Copy the path verbatim.";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LlmRootCauseContradictionResolver> _logger;

    /// <summary>
    /// The logger is optional, and every log call uses the null-conditional operator, so a null
    /// logger only silences logging.
    /// </summary>
    public LlmRootCauseContradictionResolver(IServiceScopeFactory scopeFactory, ILogger<LlmRootCauseContradictionResolver> logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<string> AdjudicateAsync(
        string objective,
        IReadOnlyList<string> concludedSites,
        string proposedTarget,
        IReadOnlyList<RootCauseCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        // With no proposed file or no concluded sites there is nothing to contradict, so null
        // (keep the conclusion) is returned without calling the model.
        if (string.IsNullOrWhiteSpace(proposedTarget) || concludedSites.Count == 0)
        {
            return null;
        }

        try
        {
            // The scope lives until the end of the try block, so the provider resolved from it is
            // disposed after each adjudication.
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>().Create(false);

            var response = await provider
                .ExecuteAsync(new LlmExecutionRequest
                {
                    TaskType = TaskType.Modify,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "rootcause.contradiction.v1",
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 600,
                    Messages = new[]
                    {
                        new PromptMessage { Role = "system", Content = SystemPrompt },
                        new PromptMessage { Role = "user", Content = BuildUserPrompt(objective, concludedSites, proposedTarget, candidates) }
                    }
                }, cancellationToken)
                .ConfigureAwait(false);

            var verdict = ReadSite(response);

            // A missing or malformed "site" gives a null verdict and lands here too. Example:
            // proposed "src/Foo.cs" and reply "src\\foo.cs" normalise to "src/foo.cs", which
            // matches ignoring case, so the proposal is adopted.
            if (!string.Equals(verdict, proposedTarget, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation(
                    "Adjudication kept the concluded site. proposed={Proposed} verdict={Verdict}",
                    proposedTarget, verdict ?? "<conclusion>");
                return null;
            }

            _logger?.LogInformation(
                "Adjudication adopted the edit's target over the investigation's conclusion. target={Target} concluded={Concluded}",
                proposedTarget, string.Join(", ", concludedSites));
            // The caller's own proposedTarget string is returned, not the model's spelling of it.
            return proposedTarget;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Out of credit is not a failure of this check to run — it must not be
            // swallowed here and retried by the caller against every candidate.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including a bad response or a null objective in BuildUserPrompt,
            // falls back to the conclusion rather than adopting the proposal.
            _logger?.LogWarning(ex, "Root-cause contradiction adjudication failed; the concluded site stands.");
            return null;
        }
    }

    private static string BuildUserPrompt(
        string objective,
        IReadOnlyList<string> concludedSites,
        string proposedTarget,
        IReadOnlyList<RootCauseCandidate> candidates)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("REQUEST:\n").Append(objective.Trim()).Append("\n\n");

        sb.Append("THE INVESTIGATION CONCLUDED:\n");
        foreach (var path in concludedSites)
        {
            sb.Append("- ").Append(path).Append('\n');
        }

        sb.Append("\nTHE WRITER WANTS TO EDIT INSTEAD:\n- ").Append(proposedTarget).Append("\n\nFILES:\n");

        foreach (var candidate in candidates)
        {
            sb.Append("=== ").Append(candidate.Path).Append(" ===\n");
            var content = candidate.Content ?? string.Empty;
            // Each file is cut to its first 4000 characters, so a 5000-character file loses its
            // last 1000; a null content gives an empty section.
            sb.Append(content.Length > MaxContentCharsPerFile ? content[..MaxContentCharsPerFile] : content);
            sb.Append("\n\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only an object payload whose "site" is a JSON string yields a path; backslashes become
    /// forward slashes and surrounding whitespace is trimmed.
    /// </summary>
    private static string ReadSite(GarneTo.Api.Infrastructure.LLM.Models.LlmProviderResponse response)
    {
        if (response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            response.Payload.TryGetProperty("site", out var site) &&
            site.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return site.GetString()?.Replace('\\', '/').Trim();
        }

        return null;
    }
}

public sealed class NullRootCauseContradictionResolver : IRootCauseContradictionResolver
{
    /// <summary>
    /// The resolver holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullRootCauseContradictionResolver Instance = new();

    /// <summary>
    /// It always answers null, so callers using it keep every concluded site.
    /// </summary>
    public Task<string> AdjudicateAsync(
        string objective,
        IReadOnlyList<string> concludedSites,
        string proposedTarget,
        IReadOnlyList<RootCauseCandidate> candidates,
        CancellationToken cancellationToken = default) => Task.FromResult<string>(null);
}
