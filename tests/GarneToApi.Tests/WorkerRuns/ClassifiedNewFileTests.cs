using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>A request to create a file that no edit keyword names, classified as a change, on the built worker.</summary>
public class ClassifiedNewFileTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_new_file_the_classifier_calls_a_change_is_proposed_written_on_approval_and_rolled_back()
    {
        var created = Path.Combine(worker.Workspace, "hello.py");
        var task = await worker.Approve("create a new file hello.py that prints hello", "classified-new-file");
        await WorkerFixture.Until(() => Task.FromResult(File.Exists(created)));
        Assert.Equal("print('hello')\n", File.ReadAllText(created));

        Assert.Equal(200, (await worker.Send(HttpMethod.Post, $"worker/v1/tasks/{task}/rollback", new { reason = "undo", idempotencyKey = task + "-rb" })).Status);

        Assert.False(File.Exists(created));
    }
}
