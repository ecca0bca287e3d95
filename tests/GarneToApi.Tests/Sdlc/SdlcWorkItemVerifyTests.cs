/*
 * Runs one work item end to end through real git. The test sets up a bare origin and a working
 * repo, a project with one Development stage, a started stage, a connected repository and a
 * started work item. A completed worker task then reports calc.py as changed, and the item is
 * bound and completed. It checks direct-integration verification and then the guard that refuses
 * uncommitted source changes. The test calls these steps in this order.
 */
using System.Text.Json;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Worker;
using Xunit;

namespace GarneToApi.Tests.Sdlc;

public sealed class SdlcWorkItemVerifyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-gapsa-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_completed_item_verifies_and_a_source_change_is_named_by_its_whole_path()
    {
        // The origin path does not exist yet; the bare init below creates it.
        var (origin, repo) = (Path.Combine(_root, "origin.git"), Directory.CreateDirectory(Path.Combine(_root, "repo")).FullName);
        var (projects, git, runner) = (new SdlcProjectService(TimeProvider.System), new SdlcGit(null), new SdlcProcessRunner());
        var project = projects.Create(repo, new SdlcProjectRequest("Shop", null, null, "Ana", DateTimeOffset.UtcNow.AddDays(30),
            [new SdlcStagePlan("Build", DateOnly.FromDateTime(DateTime.Today.AddDays(10)), Kind: SdlcStageKind.Development)])).Project;
        // The worker's .garneto folder, written with the project, is committed as the user's own.
        Assert.Equal(0, (await runner.RunAsync(_root, "git", ["init", "--bare", "-b", "main", origin], default)).ExitCode);
        // The push with -u makes origin/main the upstream of the local main.
        foreach (var args in new[] { "init -b main", "config user.email a@b.c", "config user.name A", "add .garneto", "commit -m start", $"remote add origin {origin}", "push -u origin main" })
            Assert.Equal(0, (await runner.RunAsync(repo, "git", args.Split(' '), default)).ExitCode);
        var (slug, stage) = (project.Slug, project.Stages[0].Key);
        projects.Change(repo, slug, (p, now) => SdlcStageFlow.Start(p, stage, now));
        await projects.ConnectRepositoryAsync(repo, slug, git, new SdlcRepositoryRequest(origin, "main", null, false, "Ana"), default);
        var id = projects.SaveWorkItem(repo, slug, null, new SdlcWorkItemDraft("Totals", "Sum them", ["Totals add up"], "Ana", null)).Id;
        await projects.StartWorkItemAsync(repo, slug, id, git, default);
        File.WriteAllText(Path.Combine(repo, "calc.py"), "total = 1\n");
        // The task is "completed" and keyed by the slug and stage; its Result JSON lists calc.py
        // as the changed file.
        var task = new WorkerTaskResponse("t1", "ws", "completed", "done", $"sdlc-{slug}-{stage}", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "c",
            Result: JsonSerializer.SerializeToElement(new { changedFiles = new[] { "calc.py" } }));
        projects.BindWorkItemTask(repo, slug, id, "ws", task);
        await projects.CompleteWorkItemAsync(repo, slug, id, "ws", task, git, default);

        // Completion leaves report.md rewritten and uncommitted, as the first line of git's status.
        Assert.Equal("done", (await projects.VerifyDirectIntegrationAsync(repo, slug, id, git, default)).Status);
        // A further edit after completion leaves calc.py as an uncommitted source change.
        File.AppendAllText(Path.Combine(repo, "calc.py"), "more = 2\n");
        var refused = await Assert.ThrowsAsync<SdlcProjectException>(() => git.RequireNoSourceChangesAsync(repo, default));
        // The refusal message names the changed file by its full relative path at its end.
        Assert.EndsWith(": calc.py.", refused.Message);
    }
}
