using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>A new file whose investigation ends in a patch proposal, on the built worker.</summary>
public class PatchProposalNewFileTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_new_file_after_a_patch_proposal_is_proposed_and_written_on_approval()
    {
        // A file of the same name elsewhere is not the one the request spells out.
        File.WriteAllText(Path.Combine(worker.Workspace, "hello.py"), "print('hi')\n");
        await worker.Approve("add a new file lib/hello.py that prints hello", "patch-proposal-new-file");

        var created = Path.Combine(worker.Workspace, "lib", "hello.py");
        await WorkerFixture.Until(() => Task.FromResult(File.Exists(created)));
        Assert.Equal("print(\"hello\")\n", File.ReadAllText(created));
    }
}
