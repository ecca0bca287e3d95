/*
 * Tests the prompt resolver, which turns an agent intent and a task type into a structured prompt:
 * a template id, a prompt type, a completion-token budget, and a system message followed by a user
 * message whose content is a JSON payload. Create wires real repository index, graph and discovery
 * services over the temp directory, with a null index cache and a null memory service, so the code
 * reaches the prompt through the intent's own RelevantSections. The helpers read any message as
 * text and parse the second message as the payload. The tests cover the modify contract modes,
 * plan and explain prompts, and retry prompts after a reply cut off by the token limit.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class PromptResolverTests
{
    /// <summary>
    /// Seven lines long, matching StartLine 1 and EndLine 7 of the target section built in Intent.
    /// </summary>
    private const string Calc = "public class Calc\n{\n    public int Add(int a, int b)\n    {\n        return a + b;\n    }\n}";

    private static PromptResolver Create()
    {
        // The index is rooted at the temp path, so the prompt content comes from the intent's
        // sections rather than from files on disk.
        var index = new RepositoryIndexService(Options.Create(new RepositoryIndexOptions { RootPath = Path.GetTempPath() }),
            NullRepositoryIndexCache.Instance, NullLogger<RepositoryIndexService>.Instance);
        return new PromptResolver(new MethodCatalogService(),
            new FileDiscoveryService(new RepositoryGraphService(index), index, NullLogger<FileDiscoveryService>.Instance),
            index, NullAgentMemoryService.Instance);
    }

    /// <summary>
    /// Targets src/Calc.cs and carries the whole Calc source as a single "target" section;
    /// OriginalInput repeats the objective.
    /// </summary>
    private static AgentIntent Intent(string objective) => new()
    {
        Objective = objective,
        OriginalInput = objective,
        TargetPath = "src/Calc.cs",
        RelevantSections = [new CodeContextSection { Path = "src/Calc.cs", Purpose = "target", StartLine = 1, EndLine = 7, Content = Calc }]
    };

    /// <summary>
    /// Content may be a plain string or another object; anything else is serialized to JSON so
    /// assertions can search it as text.
    /// </summary>
    private static string Text(PromptMessage message) => message.Content as string ?? JsonSerializer.Serialize(message.Content);

    /// <summary>
    /// Messages[1] is the user message; its text must parse as JSON for the payload assertions to
    /// work.
    /// </summary>
    private static JsonElement Payload(StructuredPrompt prompt) => JsonDocument.Parse(Text(prompt.Messages[1])).RootElement;

    private static string Mode(StructuredPrompt prompt) => Payload(prompt).GetProperty("modify_contract_mode").GetString()!;

    [Fact]
    public void A_modify_prompt_carries_the_target_file_and_the_localized_edit_contract()
    {
        var prompt = Create().Resolve(Intent("make Add subtract"), TaskType.Modify);

        // A tuple compares the template id, prompt type and token budget in one assertion.
        Assert.Equal(("modify.v1", PromptType.ExecutionPrompt, 4000), (prompt.TemplateId, prompt.PromptType, prompt.MaxCompletionTokens));
        Assert.Equal(["system", "user"], prompt.Messages.Select(message => message.Role));
        Assert.Contains("\"edits\"", Text(prompt.Messages[0]));
        var payload = Payload(prompt);
        Assert.Equal("LocalizedMultiEdit", Mode(prompt));
        Assert.Equal("src/Calc.cs", payload.GetProperty("target_snippet").GetProperty("path").GetString());
        // The target file's source must reach the payload verbatim, newlines included.
        Assert.Equal(Calc, payload.GetProperty("CURRENT_FILE_CONTEXT").GetProperty("content").GetString());
        Assert.EndsWith("All edits must target only this file.", payload.GetProperty("modify_output_contract").GetString());
    }

    [Fact]
    public void The_contract_mode_follows_selection_new_file_whole_file_and_missing_target()
    {
        var resolver = Create();
        var selected = Intent("rename the variable in this method only");
        selected = selected with
        {
            IdeAction = new AgentIdeActionContext { Selection = new AgentIdeSelectionContext { StartLine = 3, EndLine = 6, Content = "return a + b;" } },
            RelevantSections = [.. selected.RelevantSections, new CodeContextSection { Path = "src/Calc.cs", Purpose = "selected_code", StartLine = 5, EndLine = 5, Content = "        return a + b;" }]
        };
        var locked = resolver.Resolve(selected, TaskType.Modify);
        Assert.Equal("LockedSnippetScopedEdit", Mode(locked));
        Assert.Contains("locked target_snippet file", Payload(locked).GetProperty("modify_output_contract").GetString());

        // Each remaining mode is triggered on its own: new-file creation, authorized whole-file
        // rewrite, and an intent with no target path at all, which falls back to PlannerRequired.
        Assert.Equal("NewFileContract", Mode(resolver.Resolve(new AgentIntent { Objective = "add Sub.cs", TargetPath = "src/Sub.cs", IsNewFileCreation = true }, TaskType.Modify)));
        var rewrite = Intent("rewrite Calc");
        rewrite.WholeFileRewriteAuthorized = true;
        Assert.Equal("WholeFileRewriteContract", Mode(resolver.Resolve(rewrite, TaskType.Modify)));
        Assert.Equal("PlannerRequired", Mode(resolver.Resolve(new AgentIntent { Objective = "improve things" }, TaskType.Modify)));
    }

    [Fact]
    public void A_plan_prompt_goes_to_the_planner_and_an_answer_prompt_asks_for_content()
    {
        var resolver = Create();

        var plan = resolver.Resolve(Intent("make Add subtract"), TaskType.Plan);
        Assert.Equal(("plan.v1", PromptType.PlannerPrompt, 1600), (plan.TemplateId, plan.PromptType, plan.MaxCompletionTokens));
        Assert.Contains("planning step", Text(plan.Messages[0]));
        Assert.Contains("make Add subtract", Text(plan.Messages[1]));

        var explain = resolver.Resolve(Intent("explain Add"), TaskType.Explain);
        // Explain gets a smaller budget than modify (1200 vs 4000) and is asked for a JSON object
        // with a single "content" field.
        Assert.Equal(("explain.v1", 1200), (explain.TemplateId, explain.MaxCompletionTokens));
        Assert.EndsWith("shaped {\"content\":\"...\"}.", Text(explain.Messages[0]));
    }

    [Fact]
    public void A_retry_after_a_cut_off_reply_is_compact_and_names_the_issues()
    {
        var resolver = Create();
        var intent = Intent("make Add subtract");
        // The reply text stops in the middle of a JSON string and FinishReason is "length", which
        // is how a token-limit cut-off is represented here.
        var cutOff = new ExecutionEnvelope
        {
            ProviderResponse = new LlmProviderResponse(default, "{\"edits\":[{\"search\":\"ret", 10, 5, 5, "complete", FinishReason: "length")
        };
        var report = new ValidationReport { Issues = ["Response was invalid JSON."] };

        // A modify retry is compact: it names the issues and gives a retry instruction, but it
        // does not echo the previous, cut-off reply.
        var modify = resolver.CreateRetryPrompt(intent, TaskType.Modify, resolver.Resolve(intent, TaskType.Modify), cutOff, report);
        var payload = Payload(modify);
        Assert.Equal("modify.retry.v1", modify.TemplateId);
        Assert.True(modify.IsRetry);
        Assert.Equal("compact", payload.GetProperty("retry_budget_mode").GetString());
        Assert.Equal(["Response was invalid JSON."], payload.GetProperty("issues").EnumerateArray().Select(issue => issue.GetString()));
        Assert.StartsWith("Previous response was invalid JSON", payload.GetProperty("retry_instruction").GetString());
        Assert.False(payload.TryGetProperty("previous", out _));

        // A generate retry, in contrast, includes the earlier reply text under "previous".
        var generate = resolver.CreateRetryPrompt(intent, TaskType.Generate, resolver.Resolve(intent, TaskType.Generate), cutOff, report);
        Assert.Contains("\"search\":\"ret", Payload(generate).GetProperty("previous").GetString());
    }
}
