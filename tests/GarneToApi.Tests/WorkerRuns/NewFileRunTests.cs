using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>A run the command line starts, naming a new file only in its prompt, on the built worker.</summary>
public class NewFileRunTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_new_file_named_in_the_prompt_is_created_on_approval_and_rolled_back()
    {
        var created = Path.Combine(worker.Workspace, "lib", "greet.py");
        var task = await worker.Approve("Add a new file lib/greet.py with a function greet(name)", "verifyrun-new");
        await WorkerFixture.Until(() => Task.FromResult(File.Exists(created)));

        Assert.Equal(200, (await worker.Send(HttpMethod.Post, $"worker/v1/tasks/{task}/rollback", new { reason = "undo", idempotencyKey = task + "-rb" })).Status);

        Assert.False(Directory.Exists(Path.GetDirectoryName(created)));
    }
}
