/*
 * Asks the built worker a question about a small workspace and checks both the answer and the
 * prompts sent to the cloud model. The test expects the run to finish without an approval step and
 * without any request carrying the instruction text that asks for a defect divergence.
 */
using System.Text.Json;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>The classifier's investigationIntent, on the built worker, sets the investigation's contract.</summary>
public class InvestigationIntentTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_question_labelled_repositoryDiscovery_is_answered_without_a_defect_divergence_asked_for()
    {
        // The README gives the question something in the workspace to be answered from.
        File.WriteAllText(Path.Combine(worker.Workspace, "README.md"), "# Tally\nTally counts words in text files.\n");
        var task = (await worker.Send(HttpMethod.Post, "worker/v1/tasks", new { workspaceId = worker.WorkspaceId, prompt = "What is this project about?", mode = "dev", conversationId = "investigation-intent" })).Body.GetProperty("taskId").GetString()!;
        JsonElement state = default;
        // Only end states are polled for, since a question is not expected to wait for approval.
        await WorkerFixture.Until(async () => (state = (await worker.Send(HttpMethod.Get, $"worker/v1/tasks/{task}")).Body).GetProperty("status").GetString() is "failed" or "completed");

        Assert.Equal("Tally counts the words in a file.", state.GetProperty("result").GetProperty("content").GetString());
        // Every request the fake cloud recorded is checked, so the phrase must be absent from all
        // prompts of the run.
        Assert.DoesNotContain(worker.Cloud.Requests, seen => seen.Body.Contains("This conclusion says WHERE you looked"));
    }
}
