using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Asks the model, once, what a declared runner's command line needs to be before this project's tests
/// can be run on this machine.
///
/// A declared runner's run fails for two different reasons. The tests failed - the runner works, that is
/// what the model is judging. The runner itself did not run, because of how it is configured: a `pnpm`
/// script that turns every warning into an error, a plugin that is not installed, an option the installed
/// version rejects. In that second case the answer is a different command line, and the declaration
/// already carries an `arguments` field for exactly this - it was only ever filled in by a person.
/// </summary>
public sealed class LlmSuiteRepair : ISuiteRepair
{
    /// <summary>
    /// How much of the run's printed output the model reads. Enough for a framework's own error - the
    /// part that names what is wrong - without turning this into an agent's between-phases window.
    /// </summary>
    private const int MaxOutputCharacters = 6000;

    private const string SystemPrompt = """
        A project's existing tests were run with the project's declared test runner, before any change, to check the
        runner works on this machine. You read what the run printed and decide one thing.

        "alreadyRunnable" is true when the tests actually ran - the output shows tests being collected and executed -
        and anything that failed is a test of the project failing. Then the runner works as declared.

        Otherwise the runner itself did not get to run the tests: a configuration error, an option the installed
        version rejects, a warning the configuration turns into an error, a plugin that is not installed. Then give
        "arguments": the whole argument list to run instead, starting with the declared arguments' runner part, that
        makes the tests run without changing any file in the project - for example by overriding a configured option
        on the command line. Use only plain arguments: no shell operators, redirection, quotes or variables. When the
        tests need something set in their environment to start - a GUI toolkit with no display needs its headless
        platform, say - give it in "environment" as plain NAME: value pairs. When nothing on the command line or in
        the environment can make the tests run, give "arguments": null and say why.

        Reply with JSON only: {"alreadyRunnable": true|false, "arguments": "..." or null, "environment": {},
         "why": "one sentence"}
        """;

    private readonly ILogger<LlmSuiteRepair>? _logger;

    public LlmSuiteRepair(ILogger<LlmSuiteRepair>? logger = null)
    {
        _logger = logger;
    }

    public async Task<SuiteRepairAdvice?> AdviseAsync(
        DeclaredTestSuite suite,
        string testPath,
        string runOutput,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        try
        {
            // Output is capped at 300 tokens with no thinking, which leaves room only for the
            // small JSON verdict the system prompt asks for.
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,

                TemplateId = "repair.test-suite.arguments.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 300,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserMessage(suite, testPath, runOutput) }
                ]
            }, cancellationToken).ConfigureAwait(false);

            // Some providers return a parsed JSON object in Payload while others only return text,
            // so the object is used when present and the text otherwise.
            var text = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Without a true or false alreadyRunnable there is no verdict to act on, so a reply
            // that is not an object or has no boolean field gives no advice at all.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("alreadyRunnable", out var runnable)
                || runnable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return null;
            }

            var arguments = root.TryGetProperty("arguments", out var argumentsElement)
                && argumentsElement.ValueKind == JsonValueKind.String
                    ? argumentsElement.GetString()?.Trim()
                    : null;

            // A missing or non-string "why" becomes an empty string, so Why is never null.
            var why = root.TryGetProperty("why", out var whyElement) && whyElement.ValueKind == JsonValueKind.String
                ? whyElement.GetString()?.Trim() ?? string.Empty
                : string.Empty;

            Dictionary<string, string>? environment = null;
            if (root.TryGetProperty("environment", out var environmentElement) && environmentElement.ValueKind == JsonValueKind.Object)
            {
                // Non-string values are dropped, not converted, because the prompt asks for plain
                // NAME: value pairs. If a name repeats in the reply, ToDictionary throws and the
                // catch below returns null.
                environment = environmentElement.EnumerateObject()
                    .Where(variable => variable.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(variable => variable.Name, variable => variable.Value.GetString() ?? string.Empty);
            }

            // An argument list that is blank after trimming means the same as null, which is
            // "nothing on the command line can make the tests run", and an empty environment is
            // also reported as null, so callers only need to check for null.
            return new SuiteRepairAdvice(
                AlreadyRunnable: runnable.GetBoolean(),
                Arguments: string.IsNullOrWhiteSpace(arguments) ? null : arguments,
                Why: why,
                Environment: environment is { Count: > 0 } ? environment : null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "Could not get advice on running the project's tests.");
            return null;
        }
    }

    internal static string BuildUserMessage(DeclaredTestSuite suite, string testPath, string runOutput)
    {
        // Keeps the last MaxOutputCharacters characters, because a framework usually prints its
        // error at the end; for example, a 10000-character output is cut to its final 6000.
        var output = runOutput.Length <= MaxOutputCharacters
            ? runOutput
            : runOutput[^MaxOutputCharacters..];

        // An empty working directory is shown as the project root, so the model does not read the
        // blank as a missing value.
        var runsIn = string.IsNullOrEmpty(suite.WorkingDirectory) ? "the project root" : suite.WorkingDirectory;
        var variables = suite.Environment is { Count: > 0 }
            ? string.Join(", ", suite.Environment.Select(pair => $"{pair.Key}={pair.Value}"))
            : "nothing";

        return $"Runner: {suite.Framework}\nCommand: {suite.Command}\nArguments used: {suite.Arguments}\nEnvironment set: {variables}\n"
            + $"Run in: {runsIn}\nTest file run: {testPath}\n\nWhat the run printed:\n```\n{output}\n```";
    }
}
