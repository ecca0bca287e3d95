/*
 * Builds a prompt from the request and a snapshot of repository state, sends it to an LLM provider
 * as a JSON-object request, and parses the reply into a GitOperationPlan. Every failure except
 * running out of managed credits is turned into a plan that asks the user to clarify. Parsing
 * accepts only fields of the expected JSON type, skips malformed commands and keeps at most
 * twelve. The safety fields the prompt asks for, explicitlyRequested and userWords, are copied
 * onto each command as given and not checked here.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// Turns a developer's natural-language version-control request into an ordered
/// plan of git commands, grounded in the repository state.
/// </summary>
public sealed class LlmGitOperationPlanner : IGitOperationPlanner
{
    private const int MaxPlanTokens = 4000;
    /// <summary>
    /// Parse stops after the twelfth valid command and drops any that follow.
    /// </summary>
    private const int MaxCommands = 12;

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<LlmGitOperationPlanner> _logger;

    /// <summary>
    /// The JSON shape described here is the same one Parse reads: subcommand, args, reason,
    /// explicitlyRequested and userWords for each command, and note, needsClarification and
    /// assessmentTarget at the top level.
    /// </summary>
    private const string SystemPrompt =
        """
        You translate a developer's natural-language version-control request into an ORDERED list of exact git commands.
        Return ONLY minified JSON: {"commands":[{"subcommand":"commit","args":["-m","message"],"reason":"...","explicitlyRequested":false,"userWords":""}],"note":"one line","needsClarification":false}.
        Rules:
        - For a read-only branch-staleness/mergeability question, set assessmentTarget to the actual local default/upstream ref listed in repository references. Return read-only commands only; the host performs a bounded merge prediction, not a merge. Otherwise assessmentTarget is null. Never invent a ref.
        - Use ONLY git. Each command is one git subcommand plus its arguments as a string array (no leading 'git').
        - Base the plan on the ACTUAL repository state provided (branch, status, remotes). Do not invent files; stage what the status shows unless the user named specific paths.
        - SAFETY IS PARAMOUNT. NEVER include a destructive command unless the user EXPLICITLY asked for that exact destruction. Destructive = force-push (push --force/-f/--force-with-lease), reset --hard, clean -f, branch -D, checkout/restore that discards working changes, rebase, filter-branch, reflog expire, gc --prune, stash drop/clear, tag -d, deleting refs. When in doubt, choose the non-destructive path (e.g. prefer 'revert' over 'reset --hard'; 'stash' over discarding).
        - For EVERY destructive command you include, set "explicitlyRequested": true and copy into "userWords" the user's own words that ask for that destruction, exactly as they wrote them (a short contiguous phrase from the request). If you cannot quote words in which the user asked for it, the user did not ask: leave it out, or ask with needsClarification. A destructive command without a declaration and a quote is removed before anything runs. For non-destructive commands set explicitlyRequested false and userWords "".
        - Do NOT push to a remote unless the user explicitly asked to push/publish/upload.
        - If nothing needs doing (e.g. a commit with an empty working tree), return an empty commands array and explain in note.
        - If the request is genuinely ambiguous (which branch? what message?), set needsClarification=true, put the question in note, and return an empty commands array.
        - Write a clear, human commit message when committing. Keep the plan minimal — only the commands truly needed.
        """;

    public LlmGitOperationPlanner(ILLMProviderFactory providerFactory, ILogger<LlmGitOperationPlanner>? logger = null)
    {
        _providerFactory = providerFactory;
        _logger = logger!;
    }

    internal static string SystemPromptText => SystemPrompt;

    public async Task<GitOperationPlan> PlanAsync(string objective, GitRepositoryContext context, CancellationToken cancellationToken = default)
    {
        // A blank request returns at once, before any provider is created or called.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return new GitOperationPlan { NeedsClarification = true, Note = "No version-control request was provided." };
        }

        var provider = _providerFactory.Create(false);
        // Long context is cut to a size limit: status to 3,000 characters, the log to 1,000 and
        // references to 3,000. For example, a 3,500-character status sends its first 3,000
        // characters followed by a truncation marker.
        var user = new StringBuilder()
            .AppendLine("Request:")
            .AppendLine(objective)
            .AppendLine()
            .AppendLine("Repository state:")
            .AppendLine($"- current branch: {(string.IsNullOrWhiteSpace(context.CurrentBranch) ? "(unknown)" : context.CurrentBranch)}")
            .AppendLine($"- has remote: {(context.HasRemote ? "yes" : "no")}")
            .AppendLine("- git status --porcelain:")
            .AppendLine(string.IsNullOrWhiteSpace(context.StatusPorcelain) ? "(clean working tree)" : Trim(context.StatusPorcelain, 3000))
            .AppendLine("- recent commits:")
            .AppendLine(string.IsNullOrWhiteSpace(context.RecentLog) ? "(none)" : Trim(context.RecentLog, 1000))
            .AppendLine("- local references (ref, object, upstream):")
            .AppendLine(Trim(context.References, 3000))
            .AppendLine()
            .Append("Return the git command plan JSON.")
            .ToString();

        var request = new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "git.operation.plan.v1",
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.Low,
            MaxCompletionTokens = MaxPlanTokens,
            Messages = new[]
            {
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage { Role = "user", Content = user },
            },
        };

        try
        {
            var response = await provider.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            return Parse(response);
        }
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Git operation planning failed; asking the user to restate.");
            return new GitOperationPlan { NeedsClarification = true, Note = "I couldn't plan the git operation. Could you restate what you'd like me to do?" };
        }
    }

    private GitOperationPlan Parse(LlmProviderResponse response)
    {
        JsonElement root;
        try
        {
            // A structured payload that is already a JSON object is used directly. Otherwise the
            // JSON is cut out of the reply text and parsed.
            root = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload
                : JsonDocument.Parse(ExtractJson(response.TextContent)).RootElement;
        }
        catch
        {
            return new GitOperationPlan { NeedsClarification = true, Note = "I couldn't parse a git plan. Could you restate the request?" };
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return new GitOperationPlan { NeedsClarification = true, Note = "I couldn't parse a git plan." };
        }

        var note = root.TryGetProperty("note", out var noteEl) && noteEl.ValueKind == JsonValueKind.String ? noteEl.GetString() : null;
        // Only a literal JSON true counts, so a missing field, false or a string such as "true"
        // all mean no clarification is needed.
        var needsClarification = root.TryGetProperty("needsClarification", out var cl) && cl.ValueKind == JsonValueKind.True;

        var commands = new List<GitPlannedCommand>();
        if (root.TryGetProperty("commands", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var sub = item.TryGetProperty("subcommand", out var subEl) && subEl.ValueKind == JsonValueKind.String ? subEl.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(sub)) continue;
                var args = new List<string>();
                if (item.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array)
                {
                    // Only non-empty string arguments are kept, so numbers, nulls and empty
                    // strings in args are dropped without notice.
                    args.AddRange(argsEl.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString() ?? string.Empty).Where(a => a.Length > 0));
                }

                var reason = item.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String ? reasonEl.GetString() ?? string.Empty : string.Empty;
                var explicitlyRequested = item.TryGetProperty("explicitlyRequested", out var explicitEl) && explicitEl.ValueKind == JsonValueKind.True;
                // The subcommand and userWords are trimmed, but reason is kept exactly as given.
                var userWords = item.TryGetProperty("userWords", out var wordsEl) && wordsEl.ValueKind == JsonValueKind.String ? wordsEl.GetString()?.Trim() ?? string.Empty : string.Empty;
                commands.Add(new GitPlannedCommand { Subcommand = sub.Trim(), Args = args, Reason = reason, ExplicitlyRequested = explicitlyRequested, UserWords = userWords });
                if (commands.Count >= MaxCommands) break;
            }
        }

        // An empty plan with a note is returned as is, which matches the prompt's "nothing to do"
        // case. An empty plan with neither a note nor a clarification flag gets a generic question
        // instead.
        if (commands.Count == 0 && !needsClarification && string.IsNullOrWhiteSpace(note))
        {
            return new GitOperationPlan
            {
                NeedsClarification = true,
                Note = "I couldn't work out which git commands would do that. Could you say it another way, or name the branch or files involved?",
            };
        }

        return new GitOperationPlan
        {
            Commands = commands,
            Note = note,
            NeedsClarification = needsClarification,
            AssessmentTarget = root.TryGetProperty("assessmentTarget", out var target)
                && target.ValueKind == JsonValueKind.String
                && target.GetString() is { Length: > 0 and <= 256 } value
                ? value : null
        };
    }

    private static string ExtractJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "{}";
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return "{}";
        return text[start..(end + 1)];
    }

    /// <summary>
    /// The cut value is followed by a newline and a truncation marker, so the result is longer than
    /// max.
    /// </summary>
    private static string Trim(string value, int max) => value.Length <= max ? value : value[..max] + "\n… (truncated)";
}
