/*
 * Exercises the SDLC project service on a real temp folder. Each project is created with a Design
 * stage and a Release stage, and each stage change goes through Change with a stage-flow function.
 * A fresh service reading the same folder shows what was persisted. Other tests cover work items
 * and bugs with expected revisions, release environments, promotion through a scripted CLI runner,
 * git inspection through real git, and the output cap of the process runner.
 */
using GarneTo.Api.Core.Sdlc;
using Xunit;

namespace GarneToApi.Tests.Sdlc;

public class SdlcProjectTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-sdlc-").FullName;
    private readonly SdlcProjectService _projects = new(TimeProvider.System);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Design has one approver and one acceptance criterion; Release is of kind Release, with
    /// deadlines ten and twenty days out.
    /// </summary>
    private SdlcProjectView Create() => _projects.Create(_root, new SdlcProjectRequest("Billing App", null, null, "Ana",
        DateTimeOffset.UtcNow.AddDays(30),
        [
            new SdlcStagePlan("Design", DateOnly.FromDateTime(DateTime.Today.AddDays(10)), Approvers: ["Bo"], Acceptance: ["Design reviewed"]),
            new SdlcStagePlan("Release", DateOnly.FromDateTime(DateTime.Today.AddDays(20)), Kind: SdlcStageKind.Release),
        ]));

    [Fact]
    public void A_stage_moves_through_start_submit_request_changes_and_approve_and_the_next_stage_waits_for_it()
    {
        var slug = Create().Project.Slug;
        // Stage keys are read back from the project, not assumed.
        var design = _projects.Get(_root, slug)!.Project.Stages[0].Key;
        var releaseStage = _projects.Get(_root, slug)!.Project.Stages[1].Key;

        // Change passes the project and the current time to the function and stores the result.
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Start(p, design, now));
        // Release cannot start while Design is not yet approved.
        Assert.Throws<SdlcProjectException>(() => _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Start(p, releaseStage, now)));
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.SubmitForReview(p, design, now));
        // Requesting changes returns the stage to InProgress, so it must be submitted again below
        // before approval.
        var sentBack = _projects.Change(_root, slug, (p, now) => SdlcStageFlow.RequestChanges(p, design, "Bo", now));
        Assert.Equal(SdlcStageStatus.InProgress, sentBack.Project.Stages[0].Status);
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.SubmitForReview(p, design, now));

        // Unmet criteria and a person who is not an approver are both refused.
        Assert.Throws<SdlcProjectException>(() => _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Approve(p, design, "Bo", now)));
        Assert.Throws<SdlcProjectException>(() => _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Approve(p, design, "Eve", now, "shipping anyway")));
        // "c1" is expected to be the id of Design's only acceptance criterion; checking it meets
        // the criteria.
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.CheckCriterion(p, design, "c1", true, "Bo", "review notes", now));
        // The lower-case "bo" is accepted, so approver names are expected to compare without
        // regard to case.
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Approve(p, design, "bo", now));
        _projects.Change(_root, slug, (p, now) => SdlcStageFlow.Start(p, releaseStage, now));

        // A new service instance reads only what was written to disk.
        var stages = new SdlcProjectService(TimeProvider.System).Get(_root, slug)!.Project.Stages;
        Assert.Equal(SdlcStageStatus.Approved, stages[0].Status);
        // The test expects ApprovalRevision 2 after one send-back and a second submission.
        Assert.Equal(2, stages[0].ApprovalRevision);
        Assert.Equal(SdlcStageStatus.InProgress, stages[1].Status);
    }

    [Fact]
    public void Work_items_and_bugs_are_kept_on_disk_with_ids_revisions_and_metrics()
    {
        var slug = Create().Project.Slug;
        // The first work item is expected to get id W-1 and revision 1.
        var first = _projects.SaveWorkItem(_root, slug, null, new SdlcWorkItemDraft("Totals", "Sum invoices", ["Totals add up"], "Ana", null));
        _projects.SaveWorkItem(_root, slug, null, new SdlcWorkItemDraft("Export", "CSV export", [], null, null));
        // ExpectedRevision 7 does not match the stored revision 1, so the save is refused.
        Assert.Throws<SdlcProjectException>(() => _projects.SaveWorkItem(_root, slug, first.Id, new SdlcWorkItemDraft("Totals v2", "", [], null, null, ExpectedRevision: 7)));
        // With the matching revision 1 the edit succeeds and W-1 moves to revision 2.
        _projects.SaveWorkItem(_root, slug, first.Id, new SdlcWorkItemDraft("Totals v2", "Sum invoices", ["Totals add up"], "Ana", null, ExpectedRevision: 1));
        var bug = _projects.CreateBug(_root, slug, new SdlcBugDraft("Rounding", "Off by a cent", "qa", "high", "Ana"));
        // This draft differs from the accepted one in its empty description and its "prod" value,
        // and the test expects it to be refused.
        Assert.Throws<SdlcProjectException>(() => _projects.CreateBug(_root, slug, new SdlcBugDraft("Odd", "", "prod", "high", "Ana")));
        // The edit raises the bug to revision 2, and its status reads "triaged" afterwards.
        _projects.EditBug(_root, slug, bug.Id, new SdlcBugDraft("Rounding", "Off by a cent", "qa", "high", "Ana", ExpectedRevision: 1));

        var reread = new SdlcProjectService(TimeProvider.System);
        Assert.Equal([("W-1", "Totals v2", 2), ("W-2", "Export", 1)], reread.ListWorkItems(_root, slug).Select(i => (i.Id, i.Title, i.Revision)));
        Assert.False(reread.WorkItemsDone(_root, slug));
        Assert.Equal(("B-1", "triaged", 2), reread.ListBugs(_root, slug).Select(b => (b.Id, b.Status, b.Revision)).Single());
        // An open high-severity bug makes NoHighBugs false.
        Assert.False(reread.NoHighBugs(_root, slug));
        Assert.Equal(1, reread.BugMetrics(_root, slug).Open);
        // The report lists work items as a Markdown table row.
        Assert.Contains("| W-1 | Totals v2 | todo |", reread.ReadReport(_root, slug).Content);
    }

    [Fact]
    public async Task The_release_plan_is_saved_and_promotion_to_production_needs_required_reviewers()
    {
        var slug = Create().Project.Slug;
        // A setup with only a staging environment is refused; the next one, with qa and
        // production, is kept in the given order.
        Assert.Throws<SdlcProjectException>(() => _projects.ConfigureRelease(_root, slug, new SdlcReleaseSetup("web", [new SdlcEnvironment("staging", "https://staging.example")])));
        _projects.ConfigureRelease(_root, slug, new SdlcReleaseSetup("web", [new SdlcEnvironment("qa", "https://qa.example"), new SdlcEnvironment("production", "https://app.example")]));
        Assert.Equal(["qa", "production"], new SdlcProjectService(TimeProvider.System).ReleaseSetup(_root, slug)!.Environments.Select(e => e.Name));

        // The runner answers every "api" call with this JSON, whose only protection rule is a
        // branch policy.
        var gh = new ScriptedRunner("""{"protection_rules":[{"type":"branch_policy"}]}""");
        var release = new SdlcReleaseProvider(gh);
        // Production promotion is refused with this rule set, and no "workflow run" command is
        // issued.
        await Assert.ThrowsAsync<SdlcProjectException>(() => release.PromoteAsync(_root, "https://github.com/acme/billing.git", "main", "production", "1.2.0", default));
        Assert.DoesNotContain(gh.Calls, call => call.StartsWith("workflow run"));

        // The qa promotion runs the release workflow with the owner/name taken from the remote
        // URL, its ".git" suffix dropped.
        var receipt = await release.PromoteAsync(_root, "https://github.com/acme/billing.git", "main", "qa", "1.2.0", default);
        Assert.Equal("requested", receipt.Status);
        Assert.Contains("workflow run release.yml --repo acme/billing --ref main -f environment=qa -f version=1.2.0", gh.Calls);
    }

    [Fact]
    public async Task Git_status_and_branches_are_read_from_a_repository()
    {
        // A fresh temp folder with no git setup is not a repository.
        var git = new SdlcGit(null);
        Assert.False((await git.InspectAsync(_root, default)).IsRepository);
        var runner = new SdlcProcessRunner();
        // Arguments are split on spaces, so none of them may contain one; the empty commit gives
        // main a first commit.
        foreach (var args in new[] { "init -b main", "config user.email a@b.c", "config user.name A", "commit --allow-empty -m start" })
            Assert.Equal(0, (await runner.RunAsync(_root, "git", args.Split(' '), default)).ExitCode);
        // An untracked file is expected to count as one changed file.
        File.WriteAllText(Path.Combine(_root, "notes.md"), "draft");

        // Creating the branch also switches to it, since Inspect then reports feature/totals.
        await git.CreateBranchAsync(_root, "feature/totals", null, false, default);
        var folder = await git.InspectAsync(_root, default);
        var branches = await git.BranchesAsync(_root, default);

        Assert.Equal((true, "feature/totals", 1), (folder.IsRepository, folder.Branch, folder.ChangedFiles));
        Assert.Equal(["feature/totals", "main"], branches.Local.Order());
        await git.SwitchAsync(_root, "main", default);
        Assert.Equal("main", (await git.BranchesAsync(_root, default)).Current);
    }

    [Fact]
    public async Task A_provider_command_that_writes_past_the_output_cap_is_stopped_instead_of_hanging()
    {
        // Relies on timeout, sh, head and tr, so it runs only outside Windows.
        if (OperatingSystem.IsWindows()) return;
        // timeout ends the child by itself after 60 s, so a runner that hangs is freed later.
        var run = new SdlcProcessRunner().RunAsync(_root, "timeout", ["60", "sh", "-c", "head -c 3000000 /dev/zero | tr '\\0' a; sleep 60"], default);

        // The child writes 3,000,000 bytes and then sleeps; the runner is expected to throw within
        // 20 s instead of waiting for the child to exit.
        await Assert.ThrowsAsync<SdlcProjectException>(() => run.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    /// <summary>
    /// Records each call's arguments joined by spaces and always reports exit code 0, returning the
    /// JSON only when the first argument is "api".
    /// </summary>
    private sealed class ScriptedRunner(string environmentJson) : ISdlcProcessRunner
    {
        public List<string> Calls { get; } = [];

        public Task<SdlcProcessResult> RunAsync(string root, string executable, IReadOnlyList<string> args, CancellationToken token)
        {
            Calls.Add(string.Join(' ', args));
            return Task.FromResult(new SdlcProcessResult(0, args[0] == "api" ? environmentJson : "", ""));
        }
    }
}
