/*
 * Runs fix tasks on the shared built worker and checks what reaches calc.py. The first test
 * approves a fix and reads the file. The second records a bug in an SDLC project, applies a fix in
 * a conversation whose id spells that project's slug and stage key, and then marks the bug fixed
 * with the task's id. Both tests go through FixAndApprove, which rewrites calc.py first, because
 * the fixture and its workspace are shared by the whole class.
 */
using System.Text.Json;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>A fix task run by the built worker, its model answering from the fixture's rules.</summary>
public class FixWriteTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    private string CalcPath => Path.Combine(worker.Workspace, "calc.py");

    // Runs the fix in the conversation given; it waits for approval with calc.py untouched, then is approved.
    private async Task<string> FixAndApprove(string conversationId)
    {
        // Restoring the fixture's calc.py first lets either test run after the other on the shared
        // workspace.
        File.WriteAllText(CalcPath, WorkerFixture.Calc);
        var task = (await worker.Send(HttpMethod.Post, "worker/v1/tasks", new { workspaceId = worker.WorkspaceId, prompt = "Fix the bug in calc.py: make add subtract", mode = "dev", conversationId })).Body.GetProperty("taskId").GetString()!;
        JsonElement state = default;
        // Polling stops at the approval wait or at either end state, and each reply is kept in
        // state so the assertion below can report a run that failed or finished early.
        await WorkerFixture.Until(async () => (state = (await worker.Send(HttpMethod.Get, $"worker/v1/tasks/{task}")).Body).GetProperty("status").GetString() is "awaiting_approval" or "failed" or "completed");
        Assert.Equal("awaiting_approval", state.GetProperty("status").GetString());
        // calc.py must still be unchanged while the task waits, which shows nothing is written
        // before approval.
        Assert.Equal(WorkerFixture.Calc, File.ReadAllText(CalcPath));
        var approvalId = state.GetProperty("result").GetProperty("approvalId").GetString();
        // The task id doubles as the approval's idempotency key.
        Assert.Equal(200, (await worker.Send(HttpMethod.Post, $"worker/v1/tasks/{task}/approve", new { approvalId, idempotencyKey = task })).Status);
        return task;
    }

    [Fact]
    public async Task A_fix_waits_for_approval_and_the_approval_writes_it()
    {
        await FixAndApprove("orchwrite-fix");

        Assert.Contains("return a - b", File.ReadAllText(CalcPath));
    }

    [Fact]
    public async Task A_bug_records_its_fix_after_an_applied_fix_task()
    {
        var query = "workspaceId=" + worker.WorkspaceId;
        // The planned finish is a plain yyyy-MM-dd date ten days ahead, before the delivery date
        // thirty days ahead.
        var finish = DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd");
        await worker.Send(HttpMethod.Post, $"worker/v1/sdlc/projects?{query}", new { name = "Calc", manager = "Ana", delivery = DateTimeOffset.UtcNow.AddDays(30), stages = new object[] { new { name = "Build", plannedFinish = finish, kind = "Development" } } });
        // A project named "Calc" is expected at the slug "calc", and its single "Build" stage at
        // the key "01-build".
        var project = "worker/v1/sdlc/projects/calc";
        await worker.Send(HttpMethod.Post, $"{project}/stages/01-build/start?{query}");
        var bug = (await worker.Send(HttpMethod.Post, $"{project}/bugs?{query}", new { title = "add adds", report = "add must subtract", foundIn = "qa", severity = "high", owner = "Ana" })).Body.GetProperty("id").GetString();
        await worker.Send(HttpMethod.Post, $"{project}/bugs/{bug}/fix-started?{query}");

        // The conversation id is built from the slug and stage key used above.
        var task = await FixAndApprove("sdlc-calc-01-build");

        // Marking the bug fixed is accepted with 202, and the status is then polled until it reads
        // "fixed".
        Assert.Equal(202, (await worker.Send(HttpMethod.Post, $"{project}/bugs/{bug}/fixed?{query}", new { taskId = task })).Status);
        await WorkerFixture.Until(async () => (await worker.Send(HttpMethod.Get, $"{project}/bugs?{query}")).Body[0].GetProperty("status").GetString() == "fixed");
        // The recorded fix is expected to name the file the approved task changed.
        Assert.Equal("calc.py", (await worker.Send(HttpMethod.Get, $"{project}/bugs?{query}")).Body[0].GetProperty("fix").GetString());
    }
}
