using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Security;
using GarneTo.Contracts.Worker;
using Xunit;

namespace GarneToApi.Tests.Contracts;

/// <summary>
/// The contracts the command line writes and the worker reads (and back), through System.Text.Json
/// with the options each side uses: web defaults, plus the string enum converter the worker adds.
/// </summary>
public class ContractJsonTests
{
    private static readonly JsonSerializerOptions Cli = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions Worker = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    [Fact]
    public void Image_the_cli_sends_is_read_by_the_worker_and_written_back_unchanged()
    {
        var sent = new WorkerImageAttachment("img-1", "aGVsbG8=", "image/png", "shot.png");

        var read = JsonSerializer.Deserialize<AgentImageAttachment>(JsonSerializer.Serialize(sent, Cli), Worker)!;
        var back = JsonSerializer.Deserialize<WorkerImageAttachment>(JsonSerializer.Serialize(read, Worker), Cli);

        Assert.Equal(("img-1", "aGVsbG8=", "image/png", "shot.png"), (read.Id, read.Base64, read.MimeType, read.Name));
        Assert.Equal(sent, back);
    }

    [Fact]
    public void Mode_stage_and_policy_travel_as_member_names()
    {
        var json = JsonSerializer.Serialize(new { mode = AgentMode.Ask, stage = RequestStage.Reconciliation, policy = ExecutionPolicyMode.BoundedAutonomy });

        Assert.Equal("""{"mode":"Ask","stage":"Reconciliation","policy":"BoundedAutonomy"}""", json);
        Assert.Equal(ExecutionPolicyMode.DryRunOnly, JsonSerializer.Deserialize<ExecutionPolicyMode>("\"DryRunOnly\""));
        Assert.Equal(RequestStage.Intent, JsonSerializer.Deserialize<RequestStage>("\"Intent\""));
    }

    [Fact]
    public void Clarification_option_writes_the_keys_the_cli_reads_and_leaves_description_null()
    {
        var json = JsonSerializer.Serialize(new ClarificationOption("Review src/", "Review the code in src/"), Worker);
        using var document = JsonDocument.Parse(json);

        Assert.Equal("Review src/", document.RootElement.GetProperty("label").GetString());
        Assert.Equal("Review the code in src/", document.RootElement.GetProperty("value").GetString());
        Assert.Equal(JsonValueKind.Null, document.RootElement.GetProperty("description").ValueKind);
        Assert.Equal(new ClarificationOption("Review src/", "Review the code in src/"), JsonSerializer.Deserialize<ClarificationOption>(json, Worker));
    }

    [Fact]
    public void Sections_and_steps_read_without_their_lists_still_have_empty_lists()
    {
        var section = JsonSerializer.Deserialize<CodeContextSection>("""{"path":"src/a.cs","purpose":"snapshot","startLine":3}""", Worker)!;
        var step = JsonSerializer.Deserialize<PlanStep>("""{"plan":"Add a test","targetPath":"tests/a.cs"}""", Worker)!;

        Assert.Empty(section.Members);
        Assert.Equal(3, section.StartLine);
        Assert.Null(section.EndLine);
        Assert.NotNull(step.Prompt);
        Assert.Empty(step.Prompt.AllowedFiles);
        Assert.Equal("tests/a.cs", step.TargetPath);
    }

    [Fact]
    public void Secret_redactor_masks_secrets_before_cutting_to_length()
    {
        var text = "connecting with password=hunter22 and Authorization: Bearer abcdefghijklmnop";

        Assert.Equal("connecting with password=[REDACTED] and Authorization: Bearer [REDACTED]", SecretRedactor.Redact(text, 500));
        Assert.Equal("connecting with password=[REDAC", SecretRedactor.Redact(text, 31));
        Assert.Null(SecretRedactor.Redact(null, 10));
    }

    [Theory]
    [InlineData("-----BEGIN PRIVATE KEY-----")]
    [InlineData("-----BEGIN RSA PRIVATE KEY-----")]
    [InlineData("-----BEGIN EC PRIVATE KEY-----")]
    [InlineData("-----BEGIN OPENSSH PRIVATE KEY-----")]
    public void Secret_redactor_masks_the_usual_private_key_headers(string header)
        => Assert.Equal("[REDACTED_PRIVATE_KEY]", SecretRedactor.Redact(header, 500));
}
