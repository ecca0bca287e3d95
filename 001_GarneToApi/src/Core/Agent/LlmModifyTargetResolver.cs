/*
 * Asks a remote chat model to pick the one file a change request should edit, from a list of
 * candidate paths. ResolveAsync first normalizes and caps the candidates, and it skips the call
 * when there is nothing to decide. It then builds a system prompt and a user prompt and sends a
 * JSON-object request through a provider, taken either from an injected factory or from a fresh DI
 * scope. The reply's targetPath is normalized the same way as the candidates and accepted only if
 * it matches one of them, so any returned path is one of the normalized candidates.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Chooses a target from a candidate list by asking the model, in place of a keyword heuristic.
///
/// Failure policy: a provider error, an empty answer, or an answer that is not one of the supplied
/// candidates all yield null. Only exhausted managed credits are passed on to the caller.
/// </summary>
public sealed class LlmModifyTargetResolver : IModifyTargetResolver
{
    private const string SystemPrompt = """You are given a change request and the list of files in the project. Choose the ONE file the change belongs in — the file whose contents would have to change for the request to be satisfied. Prefer the file that owns the described behaviour over a file that merely references it, and never choose a build config, lockfile, or static HTML shell unless the request is genuinely about that file. Answer with JSON only: {"targetPath":"<one path exactly as listed>"}. Copy the path verbatim from the list. If no listed file fits, answer {"targetPath":null}.""";

    /// <summary>
    /// The cap is applied after de-duplication, so up to this many distinct paths reach the prompt;
    /// paths beyond it are never offered and so can never be chosen.
    /// </summary>
    private const int MaxCandidates = 200;

    /// <summary>
    /// Each constructor sets only one of these two factories; ResolveAsync prefers the direct
    /// provider factory and otherwise opens a scope for each call.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly Infrastructure.LLM.ILLMProviderFactory? _providerFactory;
    private readonly ILogger<LlmModifyTargetResolver>? _logger;

    public LlmModifyTargetResolver(IServiceScopeFactory scopeFactory, ILogger<LlmModifyTargetResolver>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public LlmModifyTargetResolver(Infrastructure.LLM.ILLMProviderFactory providerFactory, ILogger<LlmModifyTargetResolver>? logger = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
    }

    public async Task<string?> ResolveAsync(
        string objective,
        IReadOnlyList<string> candidatePaths,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped, backslashes become slashes, and surrounding space is trimmed.
        // Duplicates are then removed case-insensitively, keeping the first spelling. Example:
        // ["src\\A.cs", " src/a.cs ", "", "B.cs"] becomes ["src/A.cs", "B.cs"].
        var candidates = candidatePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Replace('\\', '/').Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxCandidates)
            .ToArray();

        // Nothing to choose between, or nothing to choose for: skip the call entirely.
        if (string.IsNullOrWhiteSpace(objective) || candidates.Length < 2)
        {
            // A single surviving candidate is returned even when the objective is blank; zero
            // candidates give null.
            return candidates.Length == 1 ? candidates[0] : null;
        }

        // The scope is created only when no provider factory was injected, and the finally block
        // disposes it on success, on failure and on rethrow alike.
        IServiceScope? scope = null;
        string? answer;
        try
        {
            Infrastructure.LLM.ILLMProviderFactory factory;
            if (_providerFactory is not null)
            {
                factory = _providerFactory;
            }
            else
            {
                scope = _scopeFactory!.CreateScope();
                factory = scope.ServiceProvider.GetRequiredService<Infrastructure.LLM.ILLMProviderFactory>();
            }

            var provider = factory.Create(useLocal: false);
            var response = await provider.ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Modify,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "modify.target.v1",
                    Profile = LlmExecutionProfile.Fast,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 400,
                    Messages = [
                        new PromptMessage { Role = "system", Content = SystemPrompt },
                        new PromptMessage { Role = "user", Content = BuildUserPrompt(objective, candidates) },
                    ],
                },
                cancellationToken).ConfigureAwait(false);

            answer = ReadTargetPath(response);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // This specific catch must stay ahead of the general one below, or credit exhaustion
            // would be logged and turned into null like any other error.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception type ends here and is logged, and the method returns null
            // instead of propagating it.
            _logger?.LogWarning(exception, "Model-driven target selection failed; leaving the target unresolved.");
            return null;
        }
        finally
        {
            scope?.Dispose();
        }

        // Only a path copied exactly from the list is accepted.
        var resolved = candidates.FirstOrDefault(path => string.Equals(path, answer, StringComparison.OrdinalIgnoreCase));
        // The comparison ignores case and returns the candidate's own spelling, so an answer of
        // "SRC/a.cs" resolves to "src/A.cs". A missing or JSON-null targetPath leaves answer null,
        // which matches no candidate.
        if (resolved is null)
        {
            _logger?.LogWarning(
                "Model-driven target selection returned a path that was not offered; ignoring it. answer={Answer}",
                answer ?? "<none>");
            return null;
        }

        _logger?.LogInformation(
            "Model chose the file to change. target={Target} candidates={CandidateCount}",
            resolved,
            candidates.Length);
        return resolved;
    }

    /// <summary>
    /// Produces text such as "CHANGE REQUEST:\nRename X\n\nFILES:\n- src/A.cs\n- B.cs\n". Paths are
    /// listed exactly as normalized, so the model can copy them back verbatim.
    /// </summary>
    private static string BuildUserPrompt(string objective, IReadOnlyList<string> candidates)
    {
        var builder = new StringBuilder();
        builder.Append("CHANGE REQUEST:\n").Append(objective.Trim()).Append("\n\nFILES:\n");
        foreach (var path in candidates)
        {
            builder.Append("- ").Append(path).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns a path only when the payload is an object whose targetPath is a JSON string. It
    /// applies the same slash and trim normalization as the candidate list, so the later comparison
    /// lines up.
    /// </summary>
    private static string? ReadTargetPath(LlmProviderResponse response)
    {
        if (response.Payload.ValueKind == JsonValueKind.Object
            && response.Payload.TryGetProperty("targetPath", out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString()?.Replace('\\', '/').Trim();
        }

        return null;
    }
}
