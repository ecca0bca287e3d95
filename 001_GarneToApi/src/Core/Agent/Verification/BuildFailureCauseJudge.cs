/*
 * Asks a language model whether a failed build was caused by the change just applied, and reads
 * its answer into a verdict. JudgeAsync sends a fixed system prompt together with a user message
 * built by Describe. Describe lists the request, each changed file's diff and the failing checks'
 * issues, then states for each file the errors name whether the change touched it. Read accepts
 * only the three known causes. Any failure to call the model or parse its answer gives null,
 * except for exhausted credits and cancellation by the caller.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
namespace GarneTo.Api.Core.Agent.Verification;
/// <summary>
/// Cause holds one of the three constants whenever Read builds the verdict, and WasAlreadyBroken is
/// true only for existing.
/// </summary>
public sealed record BuildFailureCauseVerdict(string Cause, string Why) { public const string Change = "change"; public const string Existing = "existing"; public const string Unclear = "unclear"; public bool WasAlreadyBroken => Cause == Existing; }
public sealed class LlmBuildFailureCauseJudge : IBuildFailureCauseJudge
{
    private ILLMProviderFactory _providers;
    private ILogger<LlmBuildFailureCauseJudge> _logger;
    /// <summary>
    /// Sent as the system message. The JSON shape it asks for is the one Read accepts.
    /// </summary>
    internal const string Prompt = """
A change was just applied to the user's project, and the project's build then failed. Decide whether THIS CHANGE
caused the failure, or the build was already broken for a reason the change did not touch (a missing dependency or
type package, a broken config, an error in code the change did not affect).
- "change": the change introduced it - e.g. an error in a changed file, or in a file that uses what the change
  renamed, removed or altered.
- "existing": the failure has nothing to do with the change - the errors are in code and configuration the change
  did not touch or affect.
- "unclear": you cannot tell from what you are shown.
Reply with JSON only: {"cause": "change" | "existing" | "unclear", "why": "one plain sentence for the user"}
If checks explicitly include measured before-change results, compare them with the after-change failures.
Different failures are not proof that the observed after-change problem was pre-existing. Missing or incomplete
execution evidence must remain uncertain; do not claim a probe ran or a causal comparison was proven.
""";

    public LlmBuildFailureCauseJudge(ILLMProviderFactory providers, ILogger<LlmBuildFailureCauseJudge> logger) { (_providers, _logger) = (providers, logger); }
    /// <summary>
    /// The provider is chosen by the request's UseLocal flag. The model gets low thinking, a JSON
    /// object response format and at most 6000 completion tokens.
    /// </summary>
    public async Task<BuildFailureCauseVerdict?> JudgeAsync(string request, IReadOnlyList<(string File, string Diff)> changes, IReadOnlyList<(string Check, IReadOnlyList<string> Issues)> failures, AgentRequest agentRequest, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _providers.Create(agentRequest.UseLocal).ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Fix, PromptType = PromptType.ExecutionPrompt, TemplateId = "verification.build_failure_cause.v1",
                Profile = LlmExecutionProfile.Structured, ResponseFormat = LlmResponseFormat.JsonObject, ThinkingLevel = ThinkingLevel.Low, MaxCompletionTokens = 6000,
                Messages = [new() { Role = "system", Content = Prompt }, new() { Role = "user", Content = Describe(request, changes, failures) }]
            }, cancellationToken).ConfigureAwait(false);
            // A structured object payload is preferred, and the plain text is used only when the
            // payload is not a JSON object.
            var raw = response.Payload.ValueKind != JsonValueKind.Object ? response.TextContent : response.Payload.GetRawText();
            // Blank text is parsed as {}, which Read turns into null. Malformed JSON throws
            // JsonException, which the catch below logs and turns into null.
            using var answer = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            return Read(answer.RootElement);
        }
        catch (ManagedCreditsExhaustedException) { throw; }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        { _logger.LogWarning(exception, "Whether the build failure came from the change could not be judged."); return null; }
    }

    /// <summary>
    /// {"cause":"existing","why":" Missing package. "} gives ("existing", "Missing package."). A
    /// missing or blank why gives an empty string, and a cause such as "maybe" gives null.
    /// </summary>
    internal static BuildFailureCauseVerdict? Read(JsonElement answer)
    {
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("cause", out var causeProperty) || causeProperty.ValueKind != JsonValueKind.String) return null;
        var cause = causeProperty.GetString();
        string? why = answer.TryGetProperty("why", out var whyProperty) && whyProperty.ValueKind == JsonValueKind.String ? whyProperty.GetString()?.Trim() : null;
        return cause is BuildFailureCauseVerdict.Change or BuildFailureCauseVerdict.Existing or BuildFailureCauseVerdict.Unclear
            ? new(cause, string.IsNullOrWhiteSpace(why) ? string.Empty : why!) : null;
    }
    // A file and its extension never run together in the output this is read from, so stopping at a `(` keeps
    // `Program.cs(17,13)` from becoming the file `.cs`.
    private static readonly Regex FileReference = new(@"[\w./\\-]+\.[A-Za-z]{1,6}(?=[(:]|\s|$)", RegexOptions.CultureInvariant);

    internal static string Describe(string request, IReadOnlyList<(string File, string Diff)> changes, IReadOnlyList<(string Check, IReadOnlyList<string> Issues)> failures)
    {
        // Changed paths are normalized and compared without regard to case, so ./Src\App.cs and
        // src/app.cs count as the same file.
        var touched = changes.Select(change => Normalize(change.File)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var text = new System.Text.StringBuilder()
            .AppendLine("The user's request:").AppendLine(request).AppendLine()
            .AppendLine("The change that was applied:");
        // The diff is the definitive account of what the change did - what it renamed, removed or altered.
        foreach (var change in changes)
            text.AppendLine($"--- {change.File}").AppendLine(string.IsNullOrWhiteSpace(change.Diff) ? "(no diff recorded)" : Bounded(change.Diff, 6000));
        text.AppendLine().AppendLine("The build failure:");
        var filesNamedByTheErrors = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (check, issues) in failures)
        {
            text.AppendLine($"- {check}");
            // Only the first ten issues of each check are shown and scanned for file names.
            foreach (var issue in issues.Take(10))
            {
                text.AppendLine($"  {issue}");
                // Whether each named file was touched is settled here, by the change's own file list, rather than
                // left to the model to infer.
                foreach (Match match in FileReference.Matches(issue)) filesNamedByTheErrors.Add(Normalize(match.Value));
            }
        }
        // This section is added only when at least one issue named a file. The sorted set lists
        // each file once, in order.
        if (filesNamedByTheErrors.Count > 0)
        {
            text.AppendLine().AppendLine("Files the errors name, and whether the change touched them:");
            foreach (var file in filesNamedByTheErrors)
            {
                // The file counts as touched when either path ends with the other, so an error
                // naming App.tsx matches a change to src/App.tsx.
                var inChange = touched.Any(path => path.EndsWith(file, StringComparison.OrdinalIgnoreCase) || file.EndsWith(path, StringComparison.OrdinalIgnoreCase));
                text.AppendLine($"- {file}: {(inChange ? "changed by this change" : "not changed by this change")}");
            }
        }
        return text.ToString();
    }
    /// <summary>
    /// Turns backslashes into slashes and strips leading dots and slashes, so ./src\a.cs becomes
    /// src/a.cs and .env becomes env.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('.', '/');
    /// <summary>
    /// A cut text is max characters plus the ellipsis, one character more than max.
    /// </summary>
    private static string Bounded(string text, int max) => text.Length <= max ? text : text[..max] + "…";
}
