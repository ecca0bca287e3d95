using System.Text;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Everything the verifier saw when a fix failed the proof: what the user
/// reported, the test the expert wrote BEFORE any fix existed, where it came
/// from, the attempted change, and how the test failed without and with it.
/// </summary>
/// <param name="Report">The user's report, verbatim. The fix must satisfy this.</param>
/// <param name="TestPath">Workspace-relative path of the proof test.</param>
/// <param name="TestContent">Exactly what was run in the copy.</param>
/// <param name="AttemptedDiff">The change that failed the proof.</param>
/// <param name="BeforeOutput">The test failing against the UNCHANGED copy - the anchor proving the test can fail at all.</param>
/// <param name="Failures">One entry per copy that still failed: the copy, and the failing output.</param>
public sealed record FixProofEvidence(
    string Report,
    string TestPath,
    string TestContent,
    string AttemptedDiff,
    string BeforeOutput,
    IReadOnlyList<(string Copy, string Output)> Failures);

/// <summary>
/// Reads a failed attempt as a model would and names why it failed. See the
/// contract in <see cref="IFixProofDiagnosis"/>.
/// </summary>
public sealed class LlmFixProofDiagnosis : IFixProofDiagnosis
{
    private readonly ILLMProviderFactory providers;
    private readonly ILogger<LlmFixProofDiagnosis> logger;

    /// <summary>What the model is asked; internal so the exact wording is pinned.</summary>
    internal const string Prompt =
        "A fix for a problem the user reported was tried in a copy of their project, against a test written BEFORE the fix\r\n" +
        "to show the problem. It did not hold. Diagnose why - exactly one of:\r\n" +
        "- \"testWrong\": the TEST is wrong, so no correct fix can make it pass - its setup does not match how the app works\r\n" +
        "  (for example it fails before the reported action, or it checks something the user said already works), or it\r\n" +
        "  expects something the user did not report.\r\n" +
        "- \"noEffect\": the change did not affect what the test checks - it fails the same way with and without the change,\r\n" +
        "  because the value is produced or read somewhere the change did not touch.\r\n" +
        "- \"partial\": the change moved the result, but not all the way to what the test expects.\r\n" +
        "- \"brokeOther\": the reported behaviour is fixed, but a test that passed before now fails because of the change.\r\n" +
        "- \"doesNotCompile\": the change itself does not compile, so the test never ran against it - name the error.\r\n" +
        "- \"unclear\": you cannot tell from what you are shown.\r\n" +
        "Compare the test's failure before the change and with it. Reply with JSON only:\r\n" +
        "{\"kind\": \"testWrong\" | \"noEffect\" | \"partial\" | \"brokeOther\" | \"doesNotCompile\" | \"unclear\", \"why\": \"one sentence naming the evidence\"}";

    /// <summary>Enough of the test and the change to decide; the full contents are in the run store.</summary>
    private const int MaxChars = 6000;

    public LlmFixProofDiagnosis(ILLMProviderFactory providers,
        ILogger<LlmFixProofDiagnosis> logger)
    {
        this.providers = providers;
        this.logger = logger;
    }

    public async Task<FixProofVerdict?> DiagnoseAsync(
        FixProofEvidence evidence, AgentRequest agentRequest, CancellationToken cancellationToken)
    {
        try
        {
            // UseLocal picks which provider answers; both calls below go to the same provider.
            var provider = providers.Create(agentRequest.UseLocal);

            var response = await provider.ExecuteAsync(
                Request(evidence, ThinkingLevel.Low, 12_000), cancellationToken).ConfigureAwait(false);
            // Thinking below "high" is a request, not a promise: a reply that spent
            // its whole budget thinking is asked again with thinking off.
            if (Starved(response))
            {
                logger.LogWarning(
                    "The diagnosis spent its whole budget thinking; asking again with thinking off.");
                // The retry drops thinking entirely and uses a much smaller budget, since the
                // whole budget now goes to the answer itself.
                response = await provider.ExecuteAsync(
                    Request(evidence, ThinkingLevel.None, 2_000), cancellationToken).ConfigureAwait(false);
            }
            // A structured payload wins over the text content; the text is only used when the
            // provider returned no JSON object.
            var text = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            // An empty or whitespace reply is parsed as "{}" so it falls through Read to null
            // instead of throwing; a non-JSON reply still throws and is logged and turned into
            // null below.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            return Read(document.RootElement);
        }
        // Exhausted managed credits must surface rather than vanish behind a
        // method that swallows everything else.
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Why the change did not hold in the copy could not be diagnosed.");
            return null;
        }
    }

    /// <summary>
    /// A reply that stopped for completion tokens: the whole of its budget went
    /// into thinking, so it is a budget the caller's limit decided, not an answer.
    /// </summary>
    internal static bool Starved(LlmProviderResponse response) =>
        string.Equals(response.FailureType, "CompletionTokenStarvation", StringComparison.OrdinalIgnoreCase);

    /// <summary>One model call, at a given thinking level and token budget, so the retry differs from the first call in those two numbers and nothing else.</summary>
    internal static LlmExecutionRequest Request(
        FixProofEvidence evidence, ThinkingLevel thinking, int maxCompletionTokens) => new()
        {
            TaskType = TaskType.Fix,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "verification.fix_proof_diagnosis.v1",
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = thinking,
            MaxCompletionTokens = maxCompletionTokens,
            Messages =
            [
                new PromptMessage { Role = "system", Content = Prompt },
                new PromptMessage { Role = "user", Content = Describe(evidence) }
            ]
        };

    /// <summary>
    /// Turns the model's JSON into a verdict, or null when it names no known kind.
    /// </summary>
    internal static FixProofVerdict? Read(JsonElement answer)
    {
        // Anything other than an object with a string "kind" is no verdict, not an error.
        if (answer.ValueKind != JsonValueKind.Object
            || !answer.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // No default branch: an unrecognised kind reads as "no diagnosis" rather
        // than as some neighbour, so a misspelt kind cannot change how the failure
        // is handled.
        var parsed = kind.GetString() is "testWrong" or "noEffect" or "partial" or "brokeOther"
            or "doesNotCompile" or "unclear" ? kind.GetString()! : null;
        if (parsed is null)
        {
            return null;
        }

        var why = answer.TryGetProperty("why", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;
        // A recognised kind with a missing, non-string or blank reason still yields a verdict,
        // with an empty reason rather than null.
        return new FixProofVerdict(parsed, string.IsNullOrWhiteSpace(why) ? string.Empty : why);
    }

    /// <summary>
    /// The exact wording the model was shown, so a disagreement with its answer can be
    /// settled from the run rather than guessed.
    /// </summary>
    internal static string Describe(FixProofEvidence evidence)
    {
        var text = new StringBuilder()
            .AppendLine("The user's report:")
            .AppendLine(evidence.Report).AppendLine()
            .AppendLine($"The test written before the fix ({evidence.TestPath}):")
            .AppendLine(Bounded(evidence.TestContent)).AppendLine()
            .AppendLine("The change that was tried:")
            .AppendLine(Bounded(evidence.AttemptedDiff))
            .AppendLine();

        // With no before-output the section is omitted entirely rather than shown as "(none)".
        if (!string.IsNullOrWhiteSpace(evidence.BeforeOutput))
        {
            // The anchor: it keeps the model from re-deriving whether the test can fail at all.
            text.AppendLine("How the test failed BEFORE the change:").AppendLine(Tail(evidence.BeforeOutput))
                .AppendLine();
        }

        text.AppendLine("What failed WITH the change:");
        // At most five failing copies are shown, in the order given; the rest are left out to keep
        // the prompt bounded.
        foreach (var (copy, output) in evidence.Failures.Take(5))
        {
            text.AppendLine($"- {copy}:").AppendLine(Tail(output));
        }
        return text.ToString();
    }

    /// <summary>
    /// Keeps the first MaxChars characters and marks the cut with a trailing ellipsis; a
    /// 9000-character diff is sent as its first 6000 characters.
    /// </summary>
    private static string Bounded(string text) => string.IsNullOrWhiteSpace(text)
        ? "(none)"
        : (text.Length <= MaxChars ? text : text[..MaxChars] + "\n…");

    /// <summary>
    /// Keeps the last 2500 characters, where test runners usually print the failure, and marks the
    /// cut with a leading ellipsis. A 4000-character output loses its first 1500 characters.
    /// </summary>
    private static string Tail(string text) => string.IsNullOrWhiteSpace(text)
        ? "(none)"
        : (text.Length <= 2500 ? text.Trim() : "…" + text[^2500..].Trim());
}
