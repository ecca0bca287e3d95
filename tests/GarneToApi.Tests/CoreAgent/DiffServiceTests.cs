using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class DiffServiceTests : IDisposable
{
    private const string Calc = "namespace Demo;\n\npublic class Calc\n{\n    public int Add(int a, int b)\n    {\n        return a + b;\n    }\n}\n";
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-diff-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private async Task<DiffService> CreateAsync()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        File.WriteAllText(Path.Combine(_root, "src", "Calc.cs"), Calc);
        var index = new RepositoryIndexService(Options.Create(new RepositoryIndexOptions { RootPath = _root }),
            NullRepositoryIndexCache.Instance, NullLogger<RepositoryIndexService>.Instance);
        await index.RefreshAsync();
        var catalog = new MethodCatalogService();
        return new DiffService(new AnchorModificationEngine(catalog),
            new EditScopeValidator(Options.Create(new EditScopeValidationOptions())), catalog, index,
            NullLogger<DiffService>.Instance);
    }

    private static AgentIntent Intent(string objective, string snapshot = Calc) => new()
    {
        Objective = objective,
        TargetPath = "src/Calc.cs",
        RelevantSections = [new CodeContextSection { Path = "src/Calc.cs", Purpose = "target", StartLine = 1, EndLine = 9, Content = snapshot.TrimEnd('\n') }]
    };

    private sealed class ReplyingProvider(string reply) : ILLMProvider, ILLMProviderFactory
    {
        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new LlmProviderResponse(default, reply, 10, 8, 2, "complete"));

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    private static ModifyEdit Edit(string search, string replace) => new() { TargetPath = "src/Calc.cs", Search = search, Replace = replace };

    [Fact]
    public async Task An_anchored_edit_becomes_a_unified_diff_of_the_live_file()
    {
        var diff = await CreateAsync();

        var result = diff.Generate(Intent("make Add subtract"), [Edit("        return a + b;", "        return a - b;")]);

        Assert.False(result.NoChangesDetected);
        Assert.False(result.FallbackRequired);
        Assert.Contains("-        return a + b;", result.UnifiedDiff);
        Assert.Contains("+        return a - b;", result.UnifiedDiff);
        Assert.Equal(1, result.ChangedOldLineCount);
        Assert.Equal(1, result.ChangedNewLineCount);
    }

    [Fact]
    public async Task A_no_op_or_unanchored_edit_is_refused_and_a_file_changed_since_the_snapshot_is_a_conflict()
    {
        var diff = await CreateAsync();

        Assert.Throws<InvalidOperationException>(() =>
            diff.Generate(Intent("make Add add"), [Edit("        return a + b;", "        return a + b;")]));
        Assert.Throws<InvalidOperationException>(() =>
            diff.Generate(Intent("make Add subtract"), [Edit("        return a * b;", "        return a - b;")]));
        Assert.Throws<InvalidOperationException>(() => diff.Generate(Intent("nothing"), []));

        File.WriteAllText(Path.Combine(_root, "src", "Calc.cs"), Calc.Replace("a + b", "b + a"));
        var stale = diff.Generate(Intent("make Add subtract"), [Edit("        return a + b;", "        return a - b;")]);
        Assert.NotNull(stale.Conflict);
        Assert.Null(stale.UnifiedDiff);
    }

    [Fact]
    public async Task A_bare_file_name_shared_by_two_indexed_files_is_not_resolved_to_either()
    {
        Directory.CreateDirectory(Path.Combine(_root, "lib"));
        File.WriteAllText(Path.Combine(_root, "lib", "Calc.cs"), Calc);
        var diff = await CreateAsync();
        var edit = new ModifyEdit { TargetPath = "Calc.cs", Search = "        return a + b;", Replace = "        return a - b;" };

        Assert.Throws<InvalidOperationException>(() => diff.Generate(new AgentIntent { Objective = "make Add subtract" }, [edit]));
    }

    [Fact]
    public async Task A_new_file_is_a_diff_from_empty()
    {
        var diff = await CreateAsync();
        var intent = new AgentIntent { Objective = "add a readme", TargetPath = "docs/README.md", IsNewFileCreation = true };

        var result = diff.Generate(intent, [new ModifyEdit { TargetPath = "docs/README.md", Search = "", Replace = "# Demo\nA calculator." }]);

        Assert.StartsWith("--- /dev/null\n+++ b/docs/README.md\n@@ -0,0 +1,2 @@\n+# Demo\n+A calculator.", result.UnifiedDiff.Replace("\r\n", "\n"));
        Assert.Equal(2, result.ChangedNewLineCount);
    }

    [Fact]
    public void An_edit_matching_from_the_leading_blank_line_of_a_file_applies()
    {
        var engine = new AnchorModificationEngine(new MethodCatalogService());

        var result = engine.Apply("src/Calc.cs", ["", "namespace Demo;"], 1, new AnchorScope(1, 2),
            [Edit("\nnamespace Demo;", "\nnamespace Demo.Math;")], [], []);

        Assert.True(result.Succeeded);
        Assert.Equal(new[] { "", "namespace Demo.Math;" }, result.UpdatedLines);
    }

    [Fact]
    public void An_exact_multi_line_edit_starting_after_the_indentation_keeps_the_file_indentation()
    {
        var engine = new AnchorModificationEngine(new MethodCatalogService());

        var result = engine.Apply("src/Calc.cs", ["    {", "        return a + b;", "    }"], 1, new AnchorScope(1, 3),
            [Edit("{\n        return a + b;", "{\n        return a - b;")], [], []);

        Assert.True(result.Succeeded);
        Assert.Equal(new[] { "    {", "        return a - b;", "    }" }, result.UpdatedLines);
    }

    [Theory]
    [InlineData("        return a + b;", true)]
    [InlineData("        return a * b;", false)]
    public async Task A_modify_reply_carries_its_diff_to_the_validator(string search, bool placed)
    {
        var diff = await CreateAsync();
        var reply = System.Text.Json.JsonSerializer.Serialize(new { edits = new[] { new { targetPath = "src/Calc.cs", search, replace = "        return a - b;" } } });
        var executor = new Executor(new ReplyingProvider(reply), new ModifyResponseSanitizer(), diff,
            NullPatchQualityScoringEngine.Instance, NullLogger<Executor>.Instance);
        var intent = Intent("make Add subtract");

        var execution = await executor.ExecuteAsync(new StructuredPrompt { TaskType = TaskType.Modify }, intent);
        var report = new Validator(NullLogger<Validator>.Instance).Validate(execution, intent);

        var modify = Assert.IsType<ModifyResult>(execution.Result);
        Assert.Equal(placed, report.IsValid);
        if (placed)
        {
            Assert.Contains("+        return a - b;", modify.Diff);
            Assert.True(modify.ExactAnchorMatch);
        }
        else
        {
            Assert.True(report.ShouldRetry);
            Assert.Contains(report.Issues, issue => issue.StartsWith("Modify result could not be converted into a diff"));
        }
    }
}
