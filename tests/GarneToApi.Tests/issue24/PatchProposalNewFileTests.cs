using System.Text.Json;
using GarneToApi.Tests.routes;
using Xunit;

namespace GarneToApi.Tests.issue24;

/// <summary>A new file whose investigation ends in a patch proposal, on the built worker.</summary>
public class PatchProposalNewFileTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_new_file_after_a_patch_proposal_is_proposed_and_written_on_approval()
    {
        // A file of the same name elsewhere is not the one the request spells out.
        File.WriteAllText(Path.Combine(worker.Workspace, "hello.py"), "print('hi')\n");
        var task = (await worker.Send(HttpMethod.Post, "worker/v1/tasks", new { workspaceId = worker.WorkspaceId, prompt = "add a new file lib/hello.py that prints hello", mode = "dev", conversationId = "issue24-proposal" })).Body.GetProperty("taskId").GetString()!;
        JsonElement state = default;
        await WorkerFixture.Until(async () => (state = (await worker.Send(HttpMethod.Get, $"worker/v1/tasks/{task}")).Body).GetProperty("status").GetString() is "awaiting_approval" or "failed" or "completed" or "clarification_required");
        Assert.Equal("awaiting_approval", state.GetProperty("status").GetString());

        await worker.Send(HttpMethod.Post, $"worker/v1/tasks/{task}/approve", new { approvalId = state.GetProperty("result").GetProperty("approvalId").GetString(), idempotencyKey = task });
        var created = Path.Combine(worker.Workspace, "lib", "hello.py");
        await WorkerFixture.Until(() => Task.FromResult(File.Exists(created)));
        Assert.Equal("print(\"hello\")\n", File.ReadAllText(created));
    }
}
