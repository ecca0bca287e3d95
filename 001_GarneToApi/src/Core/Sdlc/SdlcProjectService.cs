/*
 * Keeps a software-delivery project as files under sdlc/{slug} in a workspace: stage approval,
 * bugs, work items, UAT checklists, inputs, release records, stage chat display state and report
 * artifacts. Most changes to project.json go through Change, which loads, mutates and saves under
 * a monitor from LockFor keyed by workspace and slug. Bugs and work items are Markdown files with
 * a JSON front-matter header; each is written to a temp file, moved into place, and then the
 * report is regenerated. Flows that also drive git (approval, committing a bug fix, starting,
 * completing or verifying a work item) first take a per-workspace SemaphoreSlim from
 * ApprovalLocks, so only one of them touches the checkout at a time. Worker task results are
 * accepted only when the workspace, the conversation id "sdlc-{slug}-{key}", the status and the
 * timing all match.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>
/// The only instance state is the clock. All coordination lives in the two static dictionaries, so
/// separate instances of this service still share locks for the same workspace and project.
/// </summary>
public sealed class SdlcProjectService(TimeProvider clock)
{
    /// <summary>
    /// Monitor objects keyed by the full workspace path plus "|" plus slug, compared ignoring case.
    /// Monitor locks are reentrant, so methods that hold this lock and then call ListBugs, Change,
    /// WriteBug or CreateBug, which take it again, do not deadlock on the same thread. No code
    /// holds it across an await.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One SemaphoreSlim(1,1) per full workspace path, ignoring slug, so git-driving flows of every
    /// project in the same checkout run one at a time. Unlike the monitor it is not reentrant: a
    /// method holding it must not call another method that waits on it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ApprovalLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Validate sign-off inputs without emitting any state.</summary>
    public void ValidateApproval(string root, string slug, string key, string approver,
        string? overrideReason, Guid? actingUserId = null)
    {
        // Runs the same Approve rules as ApproveAsync against a freshly loaded project but never
        // saves it, so a sign-off can be rejected early; any rule failure surfaces from Approve
        // itself.
        ValidateChatKey(slug);
        ValidateChatKey(key);
        var project = RequireFilesProject(root, slug);
        SdlcStageFlow.Approve(project, key, approver, clock.GetUtcNow(), overrideReason, actingUserId);
    }

    public async Task<SdlcProjectView> ApproveAsync(string root, string slug, string key,
        string approver, string? overrideReason, SdlcGit git, Action<int> progress,
        CancellationToken cancellationToken,
        Func<string?, CancellationToken, Task<SdlcCloudApprovalReceipt?>>? cloudApproval = null,
        Guid? actingUserId = null)
    {
        // The gate stays held for the whole flow, including git inspection, both commits, the
        // cloud call and the push, and is released only in the finally block.
        var gate = ApprovalLocks.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            ValidateChatKey(slug);
            ValidateChatKey(key);
            var project = RequireFilesProject(root, slug);
            // Approve runs on a JSON round-trip copy, so the result of this sign-off can be
            // inspected and git and cloud steps run before anything is stored; the saved project
            // changes only in the Change calls below.
            var draft = JsonSerializer.Deserialize<SdlcProject>(
                JsonSerializer.Serialize(project, SdlcProjectFolder.Json), SdlcProjectFolder.Json)!;
            SdlcStageFlow.Approve(draft, key, approver, clock.GetUtcNow(), overrideReason, actingUserId);
            // Taken from the copy, this stage's Status shows whether this sign-off completes
            // approval or only adds one of several required sign-offs.
            var stage = draft.Stages.Single(s => s.Key == key);
            // Progress is reported at 10 after validation, 60 after the git step and 100 at the
            // end.
            progress(10);
            string? commit = null;
            // This text is stored on the sign-offs when the project has no repository or the
            // workspace is not a git repository.
            var commitState = "Not committed — no repository connected";
            SdlcCloudApprovalReceipt? receipt = null;

            // Only a sign-off that completes approval commits anything; a partial sign-off skips
            // git and goes straight to the cloud step and the recorded change.
            if (stage.Status == SdlcStageStatus.Approved)
            {
                var repository = project.Repository;
                if (repository is not null)
                {
                    var folder = await git.InspectAsync(root, cancellationToken);
                    if (folder.IsRepository)
                    {
                        // The commit must land on the branch recorded when the repository was
                        // connected, so any other checked-out branch aborts before files are
                        // written.
                        if (folder.Branch != repository.WorkingBranch)
                            throw new SdlcProjectException("Switch to the project's working branch before approving the stage.");
                        // Approval intents sit in the stage folder beside chat-display.json. Each
                        // attempt writes a new file named by a fresh GUID with FileMode.CreateNew,
                        // so earlier intents are never overwritten, and the record exists before
                        // the commit even if later steps fail. ReadReviewArtifacts skips this
                        // folder.
                        var intents = Path.Combine(Path.GetDirectoryName(ChatPath(root, slug, key))!, "approval-intents");
                        if (Directory.Exists(intents) && File.GetAttributes(intents).HasFlag(FileAttributes.ReparsePoint))
                            throw new SdlcProjectException("Approval records cannot follow symbolic links.");
                        Directory.CreateDirectory(intents);
                        await using (var request = new FileStream(Path.Combine(intents, $"{Guid.NewGuid():N}.json"), FileMode.CreateNew, FileAccess.Write))
                        {
                            JsonSerializer.Serialize(request, new
                            {
                                state = "requested",
                                stage = key,
                                by = approver,
                                at = clock.GetUtcNow(),
                                overrideReason
                            }, SdlcProjectFolder.Json);
                        }
                        // The commit covers the stage folder plus every file the stage's tasks
                        // reported as changed, deduplicated; for example a stage folder plus
                        // ["src/a.cs", "src/a.cs"] becomes two paths.
                        var paths = new[] { SdlcProjectFolder.StageFolder(project, stage) }
                            .Concat(stage.ChangedFiles).Distinct().ToArray();
                        // The message lists every sign-off's By joined by ", ", for example
                        // "sdlc(shop): Design approved by A, B". A null result means git found
                        // nothing new to commit in those paths.
                        commit = await git.CommitAsync(root, paths,
                            $"sdlc({slug}): {stage.Name} approved by {string.Join(", ", stage.SignOffs.Select(s => s.By))}",
                            cancellationToken);
                        commitState = commit is null ? "No new stage changes to commit" : "Committed locally";
                    }
                }
            }
            progress(60);
            // A project linked to Cloud cannot finish approval without the callback's receipt; a
            // missing callback aborts before anything is recorded locally.
            if (project.CloudProjectId is not null)
            {
                if (cloudApproval is null)
                    throw new SdlcProjectException("Shared stage approval requires the authoritative Cloud sign-off.");
                // The callback receives the commit hash, or null when nothing was committed. Only
                // SdlcProjectException and HttpRequestException are rewrapped; other exceptions
                // propagate as they are. Either way Change has not run yet, so the stored stage is
                // still unapproved.
                try { receipt = await cloudApproval(commit, cancellationToken); }
                catch (Exception error) when (error is SdlcProjectException or HttpRequestException)
                {
                    throw new SdlcProjectException(
                        "Cloud approval was not recorded. The local stage remains unapproved. " +
                        (commit is null ? "" : $"Deliverables commit {commit} exists locally; inspect it before retrying.") + " " + error.Message);
                }
            }
            SdlcProjectView view;
            try
            {
                // Approve is applied again to the project as loaded inside the lock instead of
                // saving the copy, so changes made by others since the copy was taken are kept and
                // the rules are checked against current state.
                view = Change(root, slug, (current, now) =>
                {
                    SdlcStageFlow.Approve(current, key, approver, now, overrideReason, actingUserId);
                    var approved = current.Stages.Single(s => s.Key == key);
                    // A sign-off takes the Cloud identity when its UserId equals the receipt's, or
                    // when it has no UserId and its By equals this approver. For example an
                    // anonymous sign-off by the same approver name gains the receipt's Name,
                    // UserId, Id and time.
                    if (receipt is not null)
                        approved.SignOffs = approved.SignOffs.Select(s => s.UserId == receipt.UserId || (s.UserId is null && s.By == approver)
                            ? s with { By = receipt.Name, UserId = receipt.UserId, CloudSignOffId = receipt.Id, At = receipt.At }
                            : s).ToList();
                    // On full approval every sign-off of the stage, not just this one, is stamped
                    // with the same commit and commit state.
                    if (approved.Status == SdlcStageStatus.Approved)
                        approved.SignOffs = approved.SignOffs.Select(s => s with { Commit = commit, CommitState = commitState }).ToList();
                });
            }
            catch (SdlcProjectException error) when (commit is not null)
            {
                throw new SdlcProjectException(
                    $"Commit {commit} was created, but stage approval could not be recorded: {error.Message} Inspect the project and Git history before retrying.");
            }
            // A second commit checkpoints the project record, report and schedule history so the
            // approval metadata travels with the deliverables before any push.
            if (commit is not null)
            {
                try
                {
                    await git.CommitAsync(root,
                        new[]
                        {
                            $"sdlc/{slug}/project.json",
                            $"sdlc/{slug}/report.md",
                            $"sdlc/{slug}/schedule-history.md"
                        },
                        $"sdlc({slug}): record {stage.Name} approval", cancellationToken);
                }
                catch (SdlcProjectException)
                {
                    // The deliverables are committed and the local record shows the truth.
                    // Do not push until project metadata can be checkpointed with them.
                    return Change(root, slug, (current, _) =>
                    {
                        // Sign-offs are matched by the deliverables commit hash; the push is
                        // skipped and this state is returned while the workspace stays unpushed.
                        // allowArchived is false here, so an archived project makes this call
                        // throw.
                        var approved = current.Stages.Single(s => s.Key == key);
                        approved.SignOffs = approved.SignOffs.Select(s => s.Commit == commit
                                ? s with { CommitState = "Committed locally — project metadata checkpoint failed; push was not attempted. Review and commit the project records." }
                                : s).ToList();
                    }, allowArchived: false);
                }
                try
                {
                    // A false result is stored as having no origin tracking branch; only an
                    // SdlcProjectException is turned into a recorded push failure, while other
                    // exceptions propagate.
                    var pushed = await git.PushAsync(root, cancellationToken);
                    commitState = pushed ? "Committed and pushed" : "Committed locally — no origin tracking branch";
                }
                catch (SdlcProjectException)
                {
                    // A transient transport failure must not turn a committed approval into an error.
                    // The commit is durable; the user can retry the push.
                    commitState = "Committed locally — push failed; retry the push after checking Git";
                }
                // The final state is written only onto sign-offs carrying this commit, so earlier
                // sign-offs with other commits keep their own history.
                view = Change(root, slug, (current, _) =>
                {
                    var approved = current.Stages.Single(s => s.Key == key);
                    approved.SignOffs = approved.SignOffs.Select(s => s.Commit == commit
                            ? s with { CommitState = commitState }
                            : s).ToList();
                });
            }
            progress(100);
            return view;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With no id the bugs folder itself is returned, and it is created if missing. An id must
    /// round-trip exactly: "B-7" passes, while "B-07", "B-+7" and "B-0" fail because the rebuilt
    /// "B-{number}" differs or the number is not positive.
    /// </summary>
    private string BugPath(string root, string slug, string? id = null)
    {
        RequireFilesProject(root, slug);
        if (id is not null && (!id.StartsWith("B-", StringComparison.Ordinal) || !int.TryParse(id.AsSpan(2), out var number) || number <= 0 || id != $"B-{number}"))
            throw new SdlcProjectException("Invalid bug identity.");
        var bugs = Path.Combine(root, "sdlc", slug, "bugs");
        // Both the folder and an existing bug file are refused when they are reparse points, so
        // reads and writes stay inside the project's bugs folder.
        if (Directory.Exists(bugs) && File.GetAttributes(bugs).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Bugs cannot follow symbolic links.");
        Directory.CreateDirectory(bugs);
        var path = id is null ? bugs : Path.Combine(bugs, id + ".md");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Bugs cannot follow symbolic links.");
        return path;
    }

    public IReadOnlyList<SdlcBug> ListBugs(string root, string slug)
    {
        // Enumeration stops after 1001 files, and every file goes through ReadBug, so one
        // malformed bug file makes the whole list throw. Sorting by the parsed number puts B-10
        // after B-9, unlike a plain string order.
        lock (LockFor(root, slug))
            return Directory.EnumerateFiles(BugPath(root, slug), "B-*.md").Take(1001)
                .Select(path => ReadBug(root, slug, Path.GetFileNameWithoutExtension(path)))
                .OrderBy(bug => int.Parse(bug.Id.AsSpan(2))).ToArray();
    }

    /// <summary>
    /// A bug file must be "---\n", a JSON header, "\n---\n", then free Markdown. Line endings are
    /// normalised first, and files over 131,072 bytes are refused before reading.
    /// </summary>
    public SdlcBug ReadBug(string root, string slug, string id)
    {
        var path = BugPath(root, slug, id);
        if (!File.Exists(path)) throw new SdlcProjectException("Bug not found.");
        if (new FileInfo(path).Length > 131_072) throw new SdlcProjectException("Bug record is too large.");
        var text = File.ReadAllText(path).Replace("\r\n", "\n");
        // The closing marker is searched from index 4, after the opening "---\n", so text[4..end]
        // is exactly the header; for example "---\n{...}\n---\n\n# T" yields "{...}".
        int end = text.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (!text.StartsWith("---\n", StringComparison.Ordinal) || end < 0)
            throw new SdlcProjectException("Invalid bug front matter.");
        try
        {
            var bug = JsonSerializer.Deserialize<SdlcBug>(text[4..end], SdlcProjectFolder.Json) ?? throw new JsonException();
            // The header's Id must equal the file name's id and Status must be one of the five
            // known states; a mismatch is treated as malformed JSON.
            if (bug.Id != id || bug.Status is not ("new" or "triaged" or "fixing" or "fixed" or "verified"))
                throw new JsonException();
            // Stored bugs are checked against the same limits as new drafts, so a hand-edited file
            // with, for example, a 600-character title is refused on read.
            ValidateBug(new SdlcBugDraft(bug.Title, bug.Report, bug.FoundIn, bug.Severity, bug.Owner));
            return bug;
        }
        catch (JsonException)
        {
            // Every header problem, including the checks above, surfaces as this one
            // SdlcProjectException instead of a JsonException.
            throw new SdlcProjectException("Invalid canonical JSON-compatible YAML bug header.");
        }
    }

    private static void ValidateBug(SdlcBugDraft draft)
    {
        // Limits: non-blank title up to 500 characters, non-null report up to 40,000, FoundIn one
        // of dev, qa or uat, one of five severities, and an optional owner up to 240 characters.
        if (string.IsNullOrWhiteSpace(draft.Title) || draft.Title.Length > 500
            || draft.Report is null || draft.Report.Length > 40_000
            || draft.FoundIn is not ("dev" or "qa" or "uat")
            || draft.Severity is not ("untriaged" or "low" or "medium" or "high" or "critical")
            || draft.Owner?.Length > 240)
            throw new SdlcProjectException("A bug needs a title, bounded report, source stage and declared severity.");
    }

    /// <summary>
    /// The temp file starts with "." and ends with ".tmp", so it never matches the "B-*.md" listing
    /// pattern, and File.Move with overwrite replaces the bug file in one step. The finally block
    /// removes the temp file if the write or move failed.
    /// </summary>
    private void WriteBug(string root, string slug, SdlcBug bug)
    {
        var path = BugPath(root, slug, bug.Id);
        var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The header is the whole serialized bug record; the title and report after it are
            // only a readable body, and ReadBug ignores them.
            File.WriteAllText(temp, "---\n" + JsonSerializer.Serialize(bug, SdlcProjectFolder.Json) + "\n---\n\n# "
                + bug.Title + "\n\n" + bug.Report + "\n");
            File.Move(temp, path, true);
            // Every bug write regenerates the living report from the project as stored on disk.
            SdlcReport.Write(root, RequireFilesProject(root, slug));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Callers that need the proving test or suite identity set write the bug a second time after
    /// creation, as RegisterQaFailures does.
    /// </summary>
    public SdlcBug CreateBug(string root, string slug, SdlcBugDraft draft)
    {
        ValidateBug(draft);
        lock (LockFor(root, slug))
        {
            var bugs = ListBugs(root, slug);
            // The limit is checked on the current count, and ListBugs reads at most 1001 files, so
            // the list stays bounded.
            if (bugs.Count >= 1000) throw new SdlcProjectException("The project has reached its 1000 bug limit.");
            // Ids are the highest existing number plus one, so gaps are not reused: with B-1 and
            // B-4 on disk the next bug is B-5, and with none it is B-1.
            var id = "B-" + (bugs.Select(bug => int.Parse(bug.Id.AsSpan(2)))
                .DefaultIfEmpty(0).Max() + 1);
            // A new bug starts as "new" with every fix and verification field null and its
            // creation time from the injected clock.
            var bug = new SdlcBug(id, draft.Title.Trim(), draft.Report, draft.FoundIn, draft.Severity, "new",
                draft.Owner, null, null, null, null, clock.GetUtcNow());
            WriteBug(root, slug, bug);
            return bug;
        }
    }

    /// <summary>
    /// The lock covers the read, the change and the write, so two updates cannot both start from
    /// the same revision. The revision is raised after the change function runs, so the function
    /// cannot set it itself.
    /// </summary>
    private SdlcBug UpdateBug(string root, string slug, string id, Func<SdlcBug, SdlcBug> change)
    {
        lock (LockFor(root, slug))
        {
            var current = ReadBug(root, slug, id);
            var updated = change(current) with { Revision = current.Revision + 1 };
            WriteBug(root, slug, updated);
            return updated;
        }
    }

    public SdlcBug EditBug(string root, string slug, string id, SdlcBugDraft draft)
    {
        ValidateBug(draft);
        return UpdateBug(root, slug, id, bug =>
        {
            // Edits are optimistic: the draft carries the revision the client saw, and any other
            // write in between fails the edit. Editing a "new" bug also moves it to "triaged".
            if (draft.ExpectedRevision != bug.Revision) throw new SdlcProjectException("Bug changed; refresh before editing.");
            return bug with
            {
                Title = draft.Title.Trim(),
                Report = draft.Report,
                FoundIn = draft.FoundIn,
                Severity = draft.Severity,
                Owner = draft.Owner,
                Status = bug.Status == "new" ? "triaged" : bug.Status
            };
        });
    }

    /// <summary>
    /// Only suites whose Outcome is "Failed" are read, and a null failure list is treated as empty.
    /// </summary>
    public void RegisterQaFailures(string root, string slug, IReadOnlyList<SdlcSuiteObservation> observations)
    {
        lock (LockFor(root, slug))
        {
            foreach (var suite in observations.Where(suite => suite.Outcome == "Failed"))
            foreach (var failure in suite.Failures ?? Array.Empty<SdlcTestFailure>())
            {
                // A failure's identity is the JSON of its framework, working directory and test
                // name, so the same test failing again in the same suite maps to the same bug.
                var identity = JsonSerializer.Serialize(new
                {
                    suite.Framework,
                    suite.WorkingDirectory,
                    name = failure.Name
                });
                // A failure is skipped while a matching bug is still open; once that bug is
                // verified, a new failure of the same test opens a fresh bug.
                if (ListBugs(root, slug).Any(bug => bug.Status != "verified" && bug.SuiteIdentity == identity))
                    continue;
                // The failure name becomes the title and its message the report, so ValidateBug
                // rejects a blank name or null message and the loop stops there, with earlier bugs
                // already written.
                var recorded = CreateBug(root, slug,
                    new SdlcBugDraft(failure.Name, failure.Message, "qa", "untriaged", ""));
                // This second write stores the proving test and suite identity without going
                // through UpdateBug, so the revision stays at its initial value.
                WriteBug(root, slug, recorded with { ProvingTest = failure.Name, SuiteIdentity = identity });
            }
        }
    }

    public SdlcBug StartBugFix(string root, string slug, string id)
    {
        // Fixing is only allowed while a Development stage is in progress or in review.
        RequireDevelopment(RequireFilesProject(root, slug));
        // A fixed or verified bug must be reopened before another fix; any other status moves to
        // "fixing" and records the start time that later checks task timing against.
        return UpdateBug(root, slug, id, bug => bug.Status is "fixed" or "verified"
            ? throw new SdlcProjectException("Reopen the defect explicitly before fixing it again.")
            : bug with { Status = "fixing", FixStartedAt = clock.GetUtcNow() });
    }

    public SdlcBug RecordBugFix(string root, string slug, string id, string workspaceId, WorkerTaskResponse task)
    {
        var stage = RequireDevelopment(RequireFilesProject(root, slug));
        return UpdateBug(root, slug, id, bug =>
        {
            // The task must be completed, from this workspace and the Development stage's
            // conversation, created after the fix started, and report outcome.applied as true
            // without outcome.changeUndone set to true. Any miss throws and leaves the bug
            // unchanged.
            if (bug.Status != "fixing" || task.WorkspaceId != workspaceId || task.Status != "completed" || task.ConversationId != "sdlc-" + slug + "-" + stage.Key
                || bug.FixStartedAt is null || task.CreatedAtUtc < bug.FixStartedAt
                || task.Result is not { ValueKind: JsonValueKind.Object } result
                || !result.TryGetProperty("outcome", out var outcome)
                || outcome.ValueKind != JsonValueKind.Object
                || !outcome.TryGetProperty("applied", out var applied)
                || applied.ValueKind != JsonValueKind.True
                || (outcome.TryGetProperty("changeUndone", out var undone) && undone.ValueKind == JsonValueKind.True))
                throw new SdlcProjectException("Only a completed, applied fix task from this stage can record a fix.");
            string? root = null;
            // The root cause joins, one per line, the statement of every hypothesis marked
            // supported: true; hypotheses without a string statement are dropped, and an empty
            // result is stored as null.
            if (result.TryGetProperty("findings", out var findings)
                && findings.ValueKind == JsonValueKind.Object
                && findings.TryGetProperty("hypotheses", out var hypotheses)
                && hypotheses.ValueKind == JsonValueKind.Array)
            {
                root = string.Join("\n", hypotheses.EnumerateArray()
                    .Where(h => h.TryGetProperty("supported", out var supported) && supported.ValueKind == JsonValueKind.True)
                    .Select(h => h.TryGetProperty("statement", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                    .Where(value => value is not null));
            }
            // The fix text lists every string in outcome.files joined by ", "; a missing or
            // non-array value leaves Fix null.
            var files = outcome.TryGetProperty("files", out var fileItems) && fileItems.ValueKind == JsonValueKind.Array
                ? string.Join(", ", fileItems.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String)
                    .Select(p => p.GetString()))
                : null;
            // A test named by outcome.testAdded replaces the proving test; otherwise the one
            // recorded from the QA failure, if any, is kept.
            var test = outcome.TryGetProperty("testAdded", out var proof) && proof.ValueKind == JsonValueKind.String
                ? proof.GetString() : bug.ProvingTest;
            return bug with
            {
                Status = "fixed",
                TaskId = task.TaskId,
                RootCause = string.IsNullOrEmpty(root) ? null : root,
                Fix = files,
                ProvingTest = test,
                FixedAt = task.UpdatedAtUtc
            };
        });
    }

    /// <summary>
    /// Verification needs the QA stage with this key; a non-QA key leaves the stage null and the
    /// check below throws.
    /// </summary>
    public SdlcBug VerifyBug(string root, string slug, string id, string key)
    {
        var project = RequireFilesProject(root, slug);
        var stage = project.Stages.FirstOrDefault(s => s.Key == key && s.Kind == SdlcStageKind.Qa);
        return UpdateBug(root, slug, id, bug =>
        {
            var run = stage?.LatestTestRun;
            // The stage's latest run must pass every suite and start no earlier than the fix was
            // recorded; for example a run started before FixedAt cannot verify the bug.
            return bug.Status != "fixed" || run is null || !run.AllPassed || run.StartedAt < bug.FixedAt
                ? throw new SdlcProjectException("Verification needs a fixed bug and a later successful QA suite run.")
                : bug with { Status = "verified", VerifiedAt = clock.GetUtcNow(), VerifiedRun = run.Path };
        });
    }

    /// <summary>
    /// Each step can be retried: an unrecorded fix is recorded first, a bug that already has a
    /// commit returns the current view, and a project without a repository returns after recording
    /// only.
    /// </summary>
    public async Task<SdlcProjectView> CommitBugFixAsync(string root, string slug, string id,
        string workspaceId, WorkerTaskResponse task, SdlcGit git, CancellationToken ct)
    {
        var gate = ApprovalLocks.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var bug = ReadBug(root, slug, id);
            // The fix is recorded again only when the bug is not yet fixed or was fixed by a
            // different task.
            if (bug.Status != "fixed" || bug.TaskId != task.TaskId)
                bug = RecordBugFix(root, slug, id, workspaceId, task);
            if (bug.Commit is not null)
                return Get(root, slug)!;
            var project = RequireFilesProject(root, slug);
            var folder = await git.InspectAsync(root, ct);
            if (project.Repository is null || !folder.IsRepository)
                return Get(root, slug)!;
            if (folder.Branch != project.Repository.WorkingBranch)
                throw new SdlcProjectException("The applied fix is recorded. Switch to the working branch before recording its commit.");
            // Commit paths come from the task's changedFiles strings with backslashes turned into
            // "/"; an empty or missing list stops here so nothing is committed blindly.
            var changed = task.Result is { ValueKind: JsonValueKind.Object } result
                && result.TryGetProperty("changedFiles", out var files)
                && files.ValueKind == JsonValueKind.Array
                ? files.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString()!.Replace('\\', '/')).ToArray()
                : Array.Empty<string>();
            if (changed.Length == 0)
                throw new SdlcProjectException("The applied fix is recorded, but the task did not report commit paths. Review and commit it manually.");
            // The fix commit covers the reported files plus this bug's record, which was just
            // rewritten as fixed.
            var commit = await git.CommitAsync(root, changed.Append($"sdlc/{slug}/bugs/{id}.md").ToArray(),
                $"sdlc({slug}): fix {id} — {bug.Title}", ct);
            if (commit is null)
                throw new SdlcProjectException("The fix is recorded but no new commit was created. Inspect Git before retrying.");
            // The commit hash is stored only after git created it, and a second commit checkpoints
            // the bug file and report. The push result is not checked.
            UpdateBug(root, slug, id, current => current with { Commit = commit });
            await git.CommitAsync(root, new[]
            {
                $"sdlc/{slug}/bugs/{id}.md",
                $"sdlc/{slug}/report.md"
            }, $"sdlc({slug}): record {id} fix commit", ct);
            await git.PushAsync(root, ct);
            return Get(root, slug)!;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A bug blocks when it is not verified and its severity is untriaged, high or critical; for
    /// example an open "medium" bug does not block, but an open "untriaged" one does.
    /// </summary>
    public bool NoHighBugs(string root, string slug)
        => !ListBugs(root, slug).Any(bug => bug.Status != "verified"
            && bug.Severity is "untriaged" or "high" or "critical");

    /// <summary>
    /// Metrics are counts of open, fixed, verified and UAT-found bugs, plus histograms by status
    /// and severity.
    /// </summary>
    public SdlcBugMetrics BugMetrics(string root, string slug)
    {
        var bugs = ListBugs(root, slug);
        var verified = bugs.Where(b => b.Status == "verified").ToArray();
        return new SdlcBugMetrics(
            bugs.Count(b => b.Status != "verified"),
            bugs.Count(b => b.Status == "fixed"),
            verified.Length,
            bugs.Count(b => b.FoundIn == "uat"),
            verified.Length == 0 ? null : verified.Average(b => (b.VerifiedAt!.Value - b.Created).TotalHours),
            bugs.GroupBy(b => b.Status).ToDictionary(g => g.Key, g => g.Count()),
            bugs.GroupBy(b => b.Severity).ToDictionary(g => g.Key, g => g.Count()));
    }

    /// <summary>
    /// ChatPath runs first, so the path chain is checked for reparse points and the stage must
    /// exist before its kind is checked.
    /// </summary>
    private string ChecklistPath(string root, string slug, string key)
    {
        var stageFolder = Path.GetDirectoryName(ChatPath(root, slug, key))!;
        var project = RequireFilesProject(root, slug);
        if (!project.Stages.Any(stage => stage.Key == key && stage.Kind == SdlcStageKind.Uat))
            throw new SdlcProjectException("Acceptance sign-off belongs to a UAT stage.");
        var path = Path.Combine(stageFolder, "checklist-signoffs.json");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Checklist sign-offs cannot follow symbolic links.");
        return path;
    }

    /// <summary>
    /// The checklist is rebuilt from the stage document on each read; the stored file only adds
    /// sign-offs to items of the same revision.
    /// </summary>
    public SdlcChecklist ReadChecklist(string root, string slug, string key)
    {
        lock (LockFor(root, slug))
        {
            var checklistPath = ChecklistPath(root, slug, key);
            var artifact = ReadArtifact(root, slug, key);
            // The revision is the uppercase hex SHA-256 of the document text, so any edit to the
            // document, even outside the checklist, produces a new revision.
            var revision = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(artifact.Content)));
            var items = new List<SdlcAcceptanceItem>();
            // A fence opens on "```" or "~~~" and closes only on the same character, so checkbox
            // lines inside code samples are ignored, including "~~~" lines inside a "```" block.
            char? fence = null;
            foreach (var raw in artifact.Content.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = raw.TrimStart();
                if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
                {
                    if (fence is null) fence = trimmed[0];
                    else if (fence == trimmed[0]) fence = null;
                    continue;
                }
                // "- [ ] x" is the shortest possible item at 7 characters; shorter lines and lines
                // inside fences are skipped.
                if (fence is not null || trimmed.Length < 7) continue;
                if (!trimmed.StartsWith("- [ ] ", StringComparison.Ordinal)
                    && !trimmed.StartsWith("- [x] ", StringComparison.Ordinal)
                    && !trimmed.StartsWith("- [X] ", StringComparison.Ordinal)) continue;
                var text = trimmed[6..].Trim();
                // Ids follow document position: the third item is always "a3". Boxes already
                // ticked in the document count as items but their tick is not used, and the 1001st
                // item throws.
                if (text.Length > 0) { items.Add(new($"a{items.Count + 1}", text, null, null)); if (items.Count > 1000) throw new SdlcProjectException("The checklist has more than 1000 items."); }
            }
            if (File.Exists(checklistPath))
            {
                if (new FileInfo(checklistPath).Length > 524_288)
                    throw new SdlcProjectException("Checklist sign-offs are too large.");
                SdlcChecklist? stored;
                try
                {
                    stored = JsonSerializer.Deserialize<SdlcChecklist>(File.ReadAllText(checklistPath), SdlcProjectFolder.Json);
                }
                catch (JsonException)
                {
                    throw new SdlcProjectException("Checklist sign-offs are invalid; restore the record before signing.");
                }
                // Stored sign-offs apply only when the stored revision equals the fresh one and
                // each item's id and text still match; otherwise every item starts unsigned.
                if (stored?.Revision == revision)
                    items = items.Select(item => stored.Items.FirstOrDefault(i => i.Id == item.Id && i.Text == item.Text) ?? item).ToList();
            }
            string? reportUrl = null;
            var project = RequireFilesProject(root, slug);
            // The report URL is the first release environment named uat or qa whose status is
            // "success"; without a Release stage or snapshot it stays null.
            if (project.Stages.Any(stage => stage.Kind == SdlcStageKind.Release))
            {
                var snapshot = ReleaseSnapshot(root, slug);
                reportUrl = snapshot?.Environments.FirstOrDefault(env => env.Name is "uat" or "qa" && env.Status == "success")?.Url;
            }
            return new SdlcChecklist(revision, items, reportUrl);
        }
    }

    public SdlcChecklist SignChecklist(string root, string slug, string key, string itemId,
        string expectedRevision, bool signed, string by)
    {
        // The signer must be 1 to 240 characters and not blank, and is trimmed before storing.
        if (string.IsNullOrWhiteSpace(by) || by.Length > 240)
            throw new SdlcProjectException("A signed-in stakeholder is required.");
        lock (LockFor(root, slug))
        {
            var project = RequireFilesProject(root, slug);
            var stage = project.Stages.Single(s => s.Key == key);
            // Signing needs the stage started and not yet approved; a missing key throws from
            // Single before the UAT check in ChecklistPath.
            if (stage.Status is SdlcStageStatus.NotStarted or SdlcStageStatus.Approved)
                throw new SdlcProjectException("Start or reopen UAT before signing acceptance items.");
            var current = ReadChecklist(root, slug, key);
            // The caller must send the revision it reviewed, so a sign-off cannot land on a
            // document that changed after it was read.
            if (current.Revision != expectedRevision)
                throw new SdlcProjectException("The checklist changed. Review its new revision before signing.");
            if (!current.Items.Any(item => item.Id == itemId))
                throw new SdlcProjectException("Acceptance item not found.");
            // Unsigning clears both signer and time; only the chosen item changes.
            var updated = current with
            {
                Items = current.Items.Select(item => item.Id != itemId ? item
                    : item with { By = signed ? by.Trim() : null, At = signed ? clock.GetUtcNow() : null }).ToArray()
            };
            var path = ChecklistPath(root, slug, key);
            // The temp file sits beside the record and replaces it by move, so a failed write
            // leaves the previous sign-offs in place.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, JsonSerializer.Serialize(updated, SdlcProjectFolder.Json)); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return updated;
        }
    }

    /// <summary>
    /// Loads the project after validating the slug and throws when the project does not exist.
    /// Building the chat path of the first stage checks the sdlc, slug and stages folders for
    /// reparse points as a side effect.
    /// </summary>
    private SdlcProject RequireFilesProject(string root, string slug)
    {
        ValidateChatKey(slug);
        var project = SdlcProjectFolder.Load(root, slug) ?? throw new SdlcProjectNotFoundException(slug);
        ChatPath(root, slug, project.Stages.First().Key);
        return project;
    }

    // Validate a user-supplied input file name: must be a single, safe
    // path segment (no separators, control chars, or traversal).
    private static void ValidateFileName(string name)
    {
        // For example "spec.pdf" passes, while "a/b", "x.", " x", "..", names with control
        // characters and names over 180 characters are rejected.
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
            name.Any(c => c < 0x20 || "<>:\"/\\|?*".Contains(c)) ||
            name != name.Trim() || name.EndsWith('.') || name.Length > 180)
            throw new SdlcProjectException("Choose a plain file name without path separators.");
    }

    // Resolve the project's inputs folder without following a symlink.
    private static string InputFolder(string root, string slug)
    {
        // The folder is not created here; callers get the path whether or not it exists.
        var folder = Path.Combine(root, "sdlc", slug, "inputs");
        if (Directory.Exists(folder) && File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Inputs cannot be stored through a symbolic link.");
        return folder;
    }

    // List the project's uploaded input files, ordered by name.
    public IReadOnlyList<SdlcInputFile> ListInputs(string root, string slug)
    {
        RequireFilesProject(root, slug);
        var folder = InputFolder(root, slug);
        // Reparse-point files are left out, names sort ordinally, and each entry carries its
        // project-relative path under sdlc/{slug}/inputs.
        return Directory.EnumerateFiles(folder)
            .Where(path => !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            .Order(StringComparer.Ordinal).Select(path => new FileInfo(path))
            .Select(file => new SdlcInputFile(file.Name, file.Length, file.LastWriteTimeUtc,
                $"sdlc/{slug}/inputs/{file.Name}"))
            .ToArray();
    }

    // Add one uploaded file to the project inputs, renaming on collision.
    public const int MaxInputBytes = 25 * 1024 * 1024; // 25 MB per input file

    /// <summary>
    /// The name and size checks run before the project is loaded, and the lock covers collision
    /// handling and the write.
    /// </summary>
    public SdlcInputFile AddInput(string root, string slug, string name, byte[] bytes)
    {
        ValidateFileName(name);
        if (bytes.Length > MaxInputBytes)
            throw new SdlcProjectException("Each input file must be 25 MB or smaller.");
        RequireFilesProject(root, slug);
        lock (LockFor(root, slug))
        {
            var folder = InputFolder(root, slug);
            var chosen = name;
            // On a collision a numbered suffix goes before the extension: with "spec.pdf" present
            // the file becomes "spec-2.pdf", then "spec-3.pdf".
            for (var suffix = 2; File.Exists(Path.Combine(folder, chosen)); suffix++)
                chosen = $"{Path.GetFileNameWithoutExtension(name)}-{suffix}{Path.GetExtension(name)}";
            // CreateNew never overwrites, so a file appearing between the existence check and the
            // write makes this throw instead of replacing it.
            using (var stream = new FileStream(Path.Combine(folder, chosen), FileMode.CreateNew, FileAccess.Write))
                stream.Write(bytes);
            return ListInputs(root, slug).Single(file => file.Name == chosen);
        }
    }

    // Remove one input file by its safe name.
    public void DeleteInput(string root, string slug, string name)
    {
        ValidateFileName(name);
        RequireFilesProject(root, slug);
        lock (LockFor(root, slug))
        {
            var path = Path.Combine(InputFolder(root, slug), name);
            // Remove only an ordinary file, never a link target.
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Input cannot be a symbolic link.");
            // File.Delete does nothing when the file is absent, so deleting a missing input
            // succeeds silently.
            File.Delete(path);
        }
    }

    // Record an input link as a safe markdown list item (title is escaped).
    public void AddInputLink(string root, string slug, string url, string title)
    {
        // Only absolute http or https URLs without user info are accepted; for example a URL with
        // "user:pass@" is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo))
            throw new SdlcProjectException("Use a public HTTP or HTTPS link without embedded credentials.");
        RequireFilesProject(root, slug);
        lock (LockFor(root, slug))
        {
            var path = Path.Combine(InputFolder(root, slug), "links.md");
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Links file cannot be a symbolic link.");
            // Line breaks become spaces and square brackets are escaped, so a title like "a]b" is
            // written as "a\]b" and cannot end the link text early. The URL goes in angle brackets
            // so spaces and parentheses do not break the link.
            var safeTitle = title.Replace('\r', ' ').Replace('\n', ' ').Replace("[", "\\[").Replace("]", "\\]");
            File.AppendAllText(path, $"- [{safeTitle}](<{uri.AbsoluteUri}>)\n");
        }
    }

    /// <summary>
    /// The content comes from ReadReviewArtifacts, so it is subject to that method's 60 KiB budget;
    /// a stage without a document or whose document is not among the artifacts yields a null path
    /// and empty content.
    /// </summary>
    public SdlcArtifact ReadArtifact(string root, string slug, string key)
    {
        var artifacts = ReadReviewArtifacts(root, slug, key);
        var stage = Get(root, slug)!.Project.Stages.Single(s => s.Key == key);
        return stage.Document is not null && artifacts.TryGetValue(stage.Document, out var content)
            ? new SdlcArtifact($"sdlc/{slug}/stages/{key}/{stage.Document}", content)
            : new SdlcArtifact(null, string.Empty);
    }

    public SdlcProjectView RecordStageRun(string root, string slug, string key, string taskId, DateTimeOffset completedAt)
        => Change(root, slug, (project, _) =>
        {
            var stage = project.Stages.FirstOrDefault(s => s.Key == key) ?? throw new SdlcProjectException("Stage not found.");
            // Only a completion later than the recorded one moves LastRunAt and LastTaskId, so an
            // older task reported late does not overwrite a newer one.
            if (stage.LastRunAt is null || completedAt > stage.LastRunAt) { stage.LastRunAt = completedAt; stage.LastTaskId = taskId; }
        });

    /// <summary>Record facts from a completed task of this stage. Changed files void pending
    /// sign-offs and clear unapproved test and build evidence until suites run again.</summary>
    public SdlcProjectView RecordCompletedStageTask(string root, string slug, string key,
        string workspaceId, WorkerTaskResponse task)
    {
        ValidateChatKey(slug);
        ValidateChatKey(key);
        // Status is compared ignoring case here, unlike the bug and work-item checks, which
        // require exactly "completed".
        if (task.WorkspaceId != workspaceId || task.ConversationId != "sdlc-" + slug + "-" + key
            || !string.Equals(task.Status, "completed", StringComparison.OrdinalIgnoreCase))
            throw new SdlcProjectException("Only a completed task from this stage and workspace can be recorded.");
        return Change(root, slug, (project, _) =>
        {
            var stage = project.Stages.Single(s => s.Key == key);
            // LastRunAt uses the task's update time and moves only forward.
            if (stage.LastRunAt is null || task.UpdatedAtUtc > stage.LastRunAt)
            {
                stage.LastRunAt = task.UpdatedAtUtc;
                stage.LastTaskId = task.TaskId;
            }
            if (task.Result is { ValueKind: JsonValueKind.Object } result
                && result.TryGetProperty("changedFiles", out var changed)
                && changed.ValueKind == JsonValueKind.Array)
            {
                // New changed files during review void the collected sign-offs: the stage returns
                // to in progress and ApprovalRevision rises, so a later review is treated as a new
                // round by QueueCurrentProjectFacts.
                if (changed.GetArrayLength() > 0 && stage.Status == SdlcStageStatus.InReview
                    && stage.SignOffs.Count > 0)
                {
                    stage.Status = SdlcStageStatus.InProgress;
                    stage.SignOffs.Clear();
                    stage.ApprovalRevision++;
                }
                // Reported files are merged into the stage's list with backslashes turned into "/"
                // and duplicates removed by ordinal comparison; the list feeds the approval commit
                // paths.
                stage.ChangedFiles = stage.ChangedFiles
                    .Concat(changed.EnumerateArray().Where(file => file.ValueKind == JsonValueKind.String)
                        .Select(file => file.GetString()!.Replace('\\', '/')))
                    .Distinct(StringComparer.Ordinal).ToList();
                // A changed delivery invalidated earlier builds. Unverified declared
                // state may be cleared, but evidence already accepted by its stage stays.
                if (changed.GetArrayLength() > 0)
                    foreach (var value in project.Stages.Where(value => value.Status != SdlcStageStatus.Approved))
                    {
                        // This runs for every stage not yet approved, including this one; the
                        // build check below can restore this stage's BuildEvidence from the same
                        // task.
                        value.LatestTestRun = null;
                        value.BuildEvidence = null;
                        foreach (var criterion in value.Acceptance.Where(
                            c => c.CheckedBy == "garneto" && c.Check is "tests-green" or "builds"))
                        {
                            criterion.Met = false;
                            criterion.Evidence = "A later stage task changed files; rerun the declared suites.";
                        }
                    }
            }
            if (task.Result is { ValueKind: JsonValueKind.Object } executionResult
                && executionResult.TryGetProperty("outcome", out var outcome)
                && outcome.ValueKind == JsonValueKind.Object
                && outcome.TryGetProperty("checks", out var checks)
                && checks.ValueKind == JsonValueKind.Array
                && (!outcome.TryGetProperty("changeUndone", out var changeUndone)
                    || changeUndone.ValueKind != JsonValueKind.True))
            {
                // Build evidence needs at least one check of kind "build" and every such check
                // reporting "passed"; a task whose change was undone cannot supply evidence.
                var builds = checks.EnumerateArray()
                    .Where(check => check.ValueKind == JsonValueKind.Object
                        && check.TryGetProperty("kind", out var kind) && kind.GetString() == "build").ToArray();
                if (builds.Length > 0 && builds.All(check => check.TryGetProperty("result", out var result)
                    && result.GetString() == "passed"))
                    stage.BuildEvidence = $"Task {task.TaskId}: all {builds.Length} structured build checks passed.";
            }
        });
    }

    /// <summary>
    /// Queues a notification only for Cloud-linked projects, and only once per identity across the
    /// pending and acknowledged lists.
    /// </summary>
    public void QueueCloudNotification(string root, string slug, string kind, string reference,
        Guid? assignedUser = null, string? stageKey = null)
    {
        // The identity serializes kind, reference, assigned user and stage, so the same reference
        // for a different assignee counts as a separate notification.
        var identity = JsonSerializer.Serialize(new { kind, reference, assigned = assignedUser, stage = stageKey });
        lock (LockFor(root, slug))
        {
            var project = RequireFilesProject(root, slug);
            if (project.CloudProjectId is null || project.AcknowledgedNotifications.Contains(identity)
                || project.PendingNotifications.Any(n => n.Identity == identity)) return;
            // At 500 pending items new notifications fail instead of growing the queue further.
            if (project.PendingNotifications.Count >= 500)
                throw new SdlcProjectException("Notification queue is full. Restore Cloud connectivity before creating more notifications.");
            // Change runs inside the same monitor, which works because the lock is reentrant; it
            // throws for an archived project.
            Change(root, slug, (current, _) => current.PendingNotifications.Add(
                new(identity, kind, reference, assignedUser, stageKey)));
        }
    }

    /// <summary>
    /// At most 30 notifications are sent per call, one at a time. Each is removed from pending only
    /// after its send returns, so a failed send leaves it and the rest queued for the next flush.
    /// </summary>
    public async Task FlushCloudNotificationsAsync(string root, string slug, SdlcCloudClient cloud, CancellationToken ct)
    {
        var project = RequireFilesProject(root, slug);
        // Archived or unlinked projects send nothing; the project is read once, so items queued
        // during the loop wait for a later flush.
        if (project.CloudProjectId is not Guid id || project.Archived) return;
        foreach (var item in project.PendingNotifications.Take(30))
        {
            await cloud.SendAsync(HttpMethod.Post, $"/api/projects/{id}/notifications",
                new { item.Kind, item.Reference, assignedUser = item.AssignedUser, stage = item.StageKey }, ct);
            Change(root, slug, (current, _) =>
            {
                current.PendingNotifications.RemoveAll(n => n.Identity == item.Identity);
                if (!current.AcknowledgedNotifications.Contains(item.Identity))
                    current.AcknowledgedNotifications.Add(item.Identity);
                // The acknowledged list keeps about 5000 identities by dropping the oldest; a
                // dropped identity could be queued again.
                if (current.AcknowledgedNotifications.Count > 5000) current.AcknowledgedNotifications.RemoveAt(0);
            });
        }
    }

    /// <summary>
    /// Rebuilds the notifications implied by current state; QueueCloudNotification's deduplication
    /// makes repeated calls harmless.
    /// </summary>
    public void QueueCurrentProjectFacts(string root, string slug)
    {
        var view = Get(root, slug)!;
        if (view.Project.Archived || view.Project.CloudProjectId is null) return;
        foreach (var stage in view.Project.Stages)
        {
            // The reference includes ApprovalRevision, so each review round notifies once, and a
            // round reopened by changed files notifies again.
            if (stage.Status == SdlcStageStatus.InReview)
                QueueCloudNotification(root, slug, "approval-waiting", $"{stage.Key}:review:{stage.ApprovalRevision}", null, stage.Key);
            var pace = view.Pace.Stages.FirstOrDefault(p => p.Key == stage.Key);
            // "Behind" references include the planned finish day, so moving the plan to another
            // day produces a new notification.
            if (pace?.Kind == SdlcPaceKind.Behind)
                QueueCloudNotification(root, slug, "stage-behind", $"{stage.Key}:{stage.PlannedFinish:yyyy-MM-dd}", null, stage.Key);
            if (stage.Status == SdlcStageStatus.Approved && pace?.Kind == SdlcPaceKind.Ahead)
                QueueCloudNotification(root, slug, "stage-early", $"{stage.Key}:review:{stage.ApprovalRevision}", null, stage.Key);
            // Stage owners, and work-item or bug owners whose Owner text parses as a GUID, get an
            // assignment notification; other owner text is ignored.
            if (stage.OwnerUserId is Guid owner)
                QueueCloudNotification(root, slug, "assignment", stage.Key, owner, stage.Key);
        }
        foreach (var item in ListWorkItems(root, slug))
            if (Guid.TryParse(item.Owner, out var owner))
                QueueCloudNotification(root, slug, "assignment", item.Id, owner);
        foreach (var bug in ListBugs(root, slug))
            if (Guid.TryParse(bug.Owner, out var owner))
                QueueCloudNotification(root, slug, "assignment", bug.Id, owner);
    }

    /// <summary>Return authored stage documents plus ordered release-record text artifacts.
    /// Every path stays within this project's folder; symbolic-link targets are not followed.</summary>
    public IReadOnlyDictionary<string, string> ReadReviewArtifacts(string root, string slug, string key)
    {
        // Keys are paths relative to the stage folder, or prefixed with "releases/", in ordinal
        // order; values are UTF-8 text, possibly cut off by the budget.
        ValidateChatKey(slug);
        ValidateChatKey(key);
        var folder = Path.GetDirectoryName(ChatPath(root, slug, key))!;
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // One budget of 61,440 bytes is shared by every file, including release records, so the
        // reviewed set stays bounded.
        var budget = 60 * 1024;
        void AddDirectory(string directory, string prefix = "")
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
            {
                // Exhausting the budget returns from the current folder, and outer folders stop at
                // their next entry because they check the same variable.
                if (budget <= 0) return;
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    // Test-run and approval-intent folders are managed runtime state, not authored evidence.
                    var entryName = Path.GetFileName(entry);
                    if (entryName is not ("test-runs" or "approval-intents"))
                        AddDirectory(entry, prefix + Path.GetFileName(entry) + "/");
                    continue;
                }
                // Conversation display state is never stage evidence.
                if (Path.GetFileName(entry) == "chat-display.json") continue;
                // Review only text artifacts: authored documents, logs and exported test
                // reports. Binary support files are never decoded into this bounded prompt.
                if (Path.GetExtension(entry) is not (".md" or ".txt" or ".json" or ".yaml" or ".yml")) continue;
                using var stream = File.OpenRead(entry);
                // Each file reads at most the remaining budget: with 61,440 left and a 50,000-byte
                // file, 11,440 remain, so a following 20,000-byte file is cut to 11,440 bytes and
                // later files are skipped. A cut can split a multi-byte character.
                var bytes = new byte[Math.Min(budget, checked((int)Math.Min(stream.Length, budget)))];
                var read = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
                budget -= read;
                result[prefix + Path.GetRelativePath(directory, entry).Replace('\\', '/')] = System.Text.Encoding.UTF8.GetString(bytes, 0, read);
            }
        }
        AddDirectory(folder);
        // Release-stage releases/ is the product's output, not stage process support.
        var stage = RequireFilesProject(root, slug).Stages.Single(s => s.Key == key);
        // Only Release stages see releases/, and only when that folder is not a reparse point.
        if (stage.Kind == SdlcStageKind.Release)
        {
            var releases = Path.Combine(root, "sdlc", slug, "releases");
            if (Directory.Exists(releases) && !File.GetAttributes(releases).HasFlag(FileAttributes.ReparsePoint))
                AddDirectory(releases, "releases/");
        }
        return result;
    }

    /// <summary>
    /// Applies criteria findings produced by a review that ran outside the lock, accepting them
    /// only if nothing the review saw has changed.
    /// </summary>
    public SdlcProjectView ApplyCriteriaReview(string root, string slug, string key, SdlcStage snapshot,
        IReadOnlyDictionary<string, string> artifacts, IReadOnlyList<SdlcVerifiedCriterion> findings)
        => Change(root, slug, (project, now) =>
        {
            var stage = project.Stages.FirstOrDefault(s => s.Key == key) ?? throw new SdlcProjectException("Stage not found.");
            if (stage.Status == SdlcStageStatus.Approved)
                throw new SdlcProjectException("Approved stages cannot be changed by criteria verification.");
            // The artifacts are read again inside the project lock and must match the reviewed set
            // key for key and byte for byte; any added, removed or edited file rejects the whole
            // review.
            var fresh = ReadReviewArtifacts(root, slug, key);
            if (fresh.Count != artifacts.Count
                || artifacts.Any(pair => !fresh.TryGetValue(pair.Key, out var value) || value != pair.Value))
                throw new SdlcProjectException("Stage artifacts changed during review. Check criteria again.");
            foreach (var finding in findings)
            {
                var reviewed = snapshot.Acceptance.FirstOrDefault(c => c.Id == finding.Id);
                var current = stage.Acceptance.FirstOrDefault(c => c.Id == finding.Id);
                // A finding only marks a criterion met when it was unmet both in the snapshot and
                // now, with the same text, check and CheckedAt; findings never mark a criterion
                // unmet.
                if (reviewed is not null && !reviewed.Met && current is not null && !current.Met
                    && current.Text == reviewed.Text && current.Check == reviewed.Check
                    && current.CheckedAt == reviewed.CheckedAt)
                    SdlcStageFlow.CheckCriterion(project, key, current.Id, true, "garneto", finding.Evidence, now);
            }
        });

    /// <summary>
    /// Returns version 0 with an empty message list when the stage has no display file yet.
    /// </summary>
    public SdlcChatOverlay GetChatOverlay(string root, string slug, string key)
    {
        ValidateChatKey(slug);
        ValidateChatKey(key);
        lock (LockFor(root, slug))
            return ReadChat(ChatPath(root, slug, key));
    }

    /// <summary>Compare-and-replace the conversation's display-only state with the same
    /// lock used for project files. A stale client cannot convert its replacement
    /// snapshot into the newly requested version, and contested writers cannot both observe
    /// version 0 and succeed.</summary>
    public SdlcChatOverlay SaveChatOverlay(string root, string slug, string key, SdlcChatOverlayWrite request)
    {
        ValidateChatKey(slug);
        ValidateChatKey(key);
        // The payload must be a JSON array of at most 5000 entries whose raw text is under
        // 4,000,000 characters.
        if (request.Messages.ValueKind != JsonValueKind.Array
            || request.Messages.GetArrayLength() > 5000
            || request.Messages.GetRawText().Length > 4_000_000)
            throw new SdlcProjectException("Invalid or oversized stage chat display state.");
        lock (LockFor(root, slug))
        {
            var path = ChatPath(root, slug, key);
            var current = ReadChat(path);
            // Compare-and-replace: a client expecting version 3 writes version 4 only if the file
            // still says 3, so of two writers that both read 0, the second sees 1 and fails.
            if (current.Version != request.ExpectedVersion)
                throw new SdlcProjectException("Stage chat changed in another window. Reopen the stage before saving.");
            // Clone detaches the messages from the request's JSON document so the stored element
            // stays valid after that document is disposed.
            var next = new SdlcChatOverlay(current.Version + 1, request.Messages.Clone());
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, JsonSerializer.Serialize(next, SdlcProjectFolder.Json)); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return next;
        }
    }

    private static void ValidateChatKey(string value)
    {
        // Only ASCII letters, digits and "-" are allowed, so "a-1" passes, while "", "a_b", "..",
        // or anything with a path separator fails.
        if (string.IsNullOrEmpty(value) || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new SdlcProjectException("Invalid stage chat path.");
    }

    /// <summary>
    /// A file that deserializes to null throws; malformed JSON propagates as a JsonException.
    /// </summary>
    private static SdlcChatOverlay ReadChat(string path) =>
        !File.Exists(path) ? new SdlcChatOverlay(0, JsonSerializer.SerializeToElement(Array.Empty<object>()))
            : JsonSerializer.Deserialize<SdlcChatOverlay>(File.ReadAllText(path), SdlcProjectFolder.Json)
                ?? throw new SdlcProjectException("Stage chat display state could not be read.");

    /// <summary>
    /// Walks root, sdlc, slug, stages and key one segment at a time, refusing any existing
    /// reparse-point folder, then requires the stage to exist; other methods derive the stage
    /// folder from this file's directory.
    /// </summary>
    private static string ChatPath(string root, string slug, string key)
    {
        var current = Path.GetFullPath(root);
        foreach (var part in new[] { "sdlc", slug, "stages", key })
        {
            current = Path.Combine(current, part);
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Stage chat folders cannot be symbolic links.");
        }
        var project = SdlcProjectFolder.Load(root, slug) ?? throw new SdlcProjectNotFoundException(slug);
        if (!project.Stages.Any(stage => stage.Key == key)) throw new SdlcProjectException("Stage not found.");
        var path = Path.Combine(current, "chat-display.json");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Stage chat display file cannot be a symbolic link.");
        return path;
    }

    /// <summary>Path of the stage's JSONL conversation audit transcript under stages/key/.</summary>
    public string StageConversationAuditPath(string root, string slug, string key)
    {
        // Only the path is checked and returned; the transcript file is not created here.
        ValidateChatKey(slug);
        ValidateChatKey(key);
        var path = Path.Combine(Path.GetDirectoryName(ChatPath(root, slug, key))!, "conversation.jsonl");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Stage conversation audit cannot be a symbolic link.");
        return path;
    }

    /// <summary>
    /// Archived projects are left out unless requested; each view includes pace computed at the
    /// current clock time.
    /// </summary>
    public IReadOnlyList<SdlcProjectView> List(string workspaceRoot, bool includeArchived = false)
        => SdlcProjectFolder.List(workspaceRoot)
            .Where(project => includeArchived || !project.Archived)
            .Select(View).ToList();

    public SdlcProjectView? Get(string workspaceRoot, string slug)
        => SdlcProjectFolder.Load(workspaceRoot, slug) is { } project ? View(project) : null;

    public SdlcProjectView Create(string workspaceRoot, SdlcProjectRequest request)
    {
        // The lock key is the slug derived from the requested name, so concurrent creates of the
        // same name serialize.
        lock (LockFor(workspaceRoot, SdlcProjectFolder.SlugFor(request.Name ?? string.Empty)))
            return View(SdlcProjectFolder.Create(workspaceRoot, request, clock.GetUtcNow()));
    }

    /// <summary>
    /// allowArchived lets this change run on an archived project, which is how a project is
    /// restored.
    /// </summary>
    public SdlcProjectView SetArchived(string workspaceRoot, string slug, bool archived)
        => Change(workspaceRoot, slug, (project, _) => project.Archived = archived, allowArchived: true);

    /// <summary>
    /// Takes the project lock because it may save the project and write a placeholder document
    /// before building the brief.
    /// </summary>
    public SdlcStageBriefView StageBrief(string workspaceRoot, string slug, string key)
    {
        lock (LockFor(workspaceRoot, slug))
        {
            var project = SdlcProjectFolder.Load(workspaceRoot, slug)
                ?? throw new SdlcProjectNotFoundException(slug);
            var stage = project.Stages.FirstOrDefault(s => s.Key == key)
                ?? throw new SdlcProjectException($"There is no stage {key} in {project.Name}.");
            // A project created before its stage document was declared self-heals here.
            if (stage.Document is null && SdlcStageTemplates.DocumentFor(stage.Kind) is { } fallback)
            {
                // The fallback comes from the stage kind's template and is saved at once, so later
                // reads see the repaired project.
                stage.Document = fallback;
                SdlcProjectFolder.Save(workspaceRoot, project);
            }
            // Preserve any model-authored document while restoring a missing required starting artifact.
            if (stage.Document is { } document)
            {
                // An existing document file is never overwritten; only a missing one gets the
                // placeholder text.
                var exact = Path.Combine(workspaceRoot,
                    SdlcProjectFolder.StageFolder(project, stage).Replace('/', Path.DirectorySeparatorChar), document);
                if (!File.Exists(exact))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(exact)!);
                    File.WriteAllText(exact, SdlcProjectFolder.PlaceholderDocument(stage));
                }
            }
            SdlcStageBrief.DeclareDocumentFolder(workspaceRoot);
            return new(SdlcStageBrief.For(workspaceRoot, project, key),
                SdlcStageBrief.DesignDocuments(workspaceRoot, project, key),
                SdlcStageBrief.DocumentWritten(workspaceRoot, project, key),
                SdlcStageBrief.DesignProgress(workspaceRoot, project, key));
        }
    }

    /// <summary>
    /// Load, mutate and save run under the project monitor, and the action receives a single clock
    /// reading. An exception from the action leaves the file unsaved, and archived projects are
    /// refused unless allowArchived is set.
    /// </summary>
    public SdlcProjectView Change(string workspaceRoot, string slug, Action<SdlcProject, DateTimeOffset> change,
        bool allowArchived = false)
    {
        lock (LockFor(workspaceRoot, slug))
        {
            var project = SdlcProjectFolder.Load(workspaceRoot, slug) ?? throw new SdlcProjectNotFoundException(slug);
            if (project.Archived && !allowArchived)
                throw new SdlcProjectException("Restore this archived project before changing it.");
            change(project, clock.GetUtcNow());
            SdlcProjectFolder.Save(workspaceRoot, project);
            return View(project);
        }
    }

    /// <summary>
    /// Every git check happens before the lock is taken; only the recording step runs inside
    /// Change.
    /// </summary>
    public async Task<SdlcProjectView> ConnectRepositoryAsync(string workspaceRoot, string slug, SdlcGit git,
        SdlcRepositoryRequest request, CancellationToken cancellationToken)
    {
        var work = await git.InspectAsync(workspaceRoot, cancellationToken).ConfigureAwait(false);
        if (!work.IsRepository)
            throw new SdlcProjectException("This workspace is not a git repository yet. Clone the repository into it first.");
        // The workspace's origin must match the requested remote after normalisation, and the
        // checked-out branch must match exactly, including case.
        if (!SameRemote(work.Origin, request.RemoteUrl))
            throw new SdlcProjectException($"This workspace's origin is {work.Origin ?? "not set"}, not {request.RemoteUrl}.");
        if (!string.Equals(work.Branch, request.WorkingBranch, StringComparison.Ordinal))
            throw new SdlcProjectException($"The workspace is on {work.Branch}; switch to {request.WorkingBranch} first.");
        // The probe must reach the remote; its branch count goes into the evidence text.
        var probe = await git.ProbeAsync(request.RemoteUrl, cancellationToken).ConfigureAwait(false);
        if (!probe.Reachable)
            throw new SdlcProjectException("The repository did not answer: " + (probe.Problem ?? "no reason given"));
        return Change(workspaceRoot, slug, (project, now) =>
        {
            project.Repository = new SdlcRepository
            {
                RemoteUrl = request.RemoteUrl.Trim(),
                Provider = SdlcGit.ProviderOf(request.RemoteUrl),
                WorkingBranch = request.WorkingBranch,
                PullRequestsInto = request.PullRequestsInto,
                BranchPerItem = request.BranchPerItem,
                ConnectedAt = now,
                ConnectedBy = request.By
            };
            // Every criterion whose check is "repository-connected" in any stage is marked met
            // with the evidence text.
            foreach (var stage in project.Stages)
                foreach (var criterion in stage.Acceptance.Where(c => c.Check == "repository-connected"))
                    SdlcStageFlow.CheckCriterion(project, stage.Key, criterion.Id, true, "garneto",
                        $"origin {request.RemoteUrl.Trim()} answered with {probe.Branches.Count} branch(es); workspace on {request.WorkingBranch}", now);
        });
    }

    private static bool SameRemote(string? a, string b)
    {
        static string Normalize(string value)
        {
            var text = value.Trim().TrimEnd('/');
            if (text.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) text = text[..^4];
            try { return Path.IsPathRooted(text) ? Path.GetFullPath(text).TrimEnd('\\', '/') : text; }
            catch (ArgumentException) { return text; }
        }
        return a is not null && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Pace is evaluated at the moment the view is built, so the same project can read as on track
    /// at one call and behind at a later one.
    /// </summary>
    private SdlcProjectView View(SdlcProject project) => new(project, SdlcPace.Evaluate(project, clock.GetUtcNow()));
    /// <summary>
    /// Key format is full workspace path, "|", slug.
    /// </summary>
    private static object LockFor(string workspaceRoot, string slug) =>
        Locks.GetOrAdd(Path.GetFullPath(workspaceRoot) + "|" + slug, _ => new object());

    // Release records live in the Release stage's folder.
    private string ReleaseFile(string root, string slug, string name)
    {
        // Release records live beside the first Release stage's chat file; without a Release stage
        // any release record access throws.
        var project = RequireFilesProject(root, slug);
        var stage = project.Stages.FirstOrDefault(s => s.Kind == SdlcStageKind.Release)
                    ?? throw new SdlcProjectException("No Release stage exists.");
        var path = Path.Combine(Path.GetDirectoryName(ChatPath(root, slug, stage.Key))!, name);
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Release records cannot follow symbolic links.");
        return path;
    }

    /// <summary>
    /// Returns null when the setup record has not been written yet.
    /// </summary>
    public SdlcReleaseSetup? ReleaseSetup(string root, string slug) => ReadReleaseFile<SdlcReleaseSetup>(root, slug, "release-setup.json");
    /// <summary>
    /// Returns null when no status snapshot exists yet.
    /// </summary>
    public SdlcReleaseSnapshot? ReleaseSnapshot(string root, string slug) => ReadReleaseFile<SdlcReleaseSnapshot>(root, slug, "release-status.json");

    private T? ReadReleaseFile<T>(string root, string slug, string name) where T : class
    {
        var path = ReleaseFile(root, slug, name);
        if (!File.Exists(path)) return null;
        // Records over 2,097,152 bytes are refused, and malformed JSON becomes a project
        // exception.
        if (new FileInfo(path).Length > 2_097_152)
            throw new SdlcProjectException("Release record is too large.");
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), SdlcProjectFolder.Json); }
        catch (JsonException)
        {
            throw new SdlcProjectException("Release record is invalid. Restore it before continuing.");
        }
    }

    public void SaveReleaseFile<T>(string root, string slug, string name, T value)
    {
        // Only three record names are accepted, so callers cannot write arbitrary files into the
        // stage folder.
        if (name is not ("release-setup.json" or "release-status.json" or "promotion-request.json"))
            throw new SdlcProjectException("Unknown release record.");
        lock (LockFor(root, slug))
        {
            var path = ReleaseFile(root, slug, name);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, JsonSerializer.Serialize(value, SdlcProjectFolder.Json)); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public SdlcReleaseSetup ConfigureRelease(string root, string slug, SdlcReleaseSetup setup)
    {
        // The target must be non-blank and at most 240 characters, with one to three environments
        // whose names are all distinct.
        if (string.IsNullOrWhiteSpace(setup.Target) || setup.Target.Length > 240
            || setup.Environments is not { Count: > 0 and <= 3 }
            || setup.Environments.Select(env => env.Name).Distinct().Count() != setup.Environments.Count)
            throw new SdlcProjectException("Choose a deployment target and up to three distinct environments.");
        // Each name must be qa, uat or production; a URL is optional but, if given, must be
        // absolute http or https without user info.
        foreach (var environment in setup.Environments)
            if (environment.Name is not ("qa" or "uat" or "production")
                || environment.Url is not null && (!Uri.TryCreate(environment.Url, UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(uri.UserInfo)))
                throw new SdlcProjectException("Use a supported environment with a credential-free HTTP URL.");
        SaveReleaseFile(root, slug, "release-setup.json", setup);
        return setup;
    }

    /// <summary>
    /// The extension is lowercased before matching, so "README.MD" counts as text.
    /// </summary>
    private static bool IsTextArtifact(string path) => Path.GetExtension(path).ToLowerInvariant() is ".md" or ".markdown" or ".mdx" or ".mmd" or ".rst" or ".txt" or ".yml" or ".css" or ".csv" or ".xml" or ".adoc" or ".json" or ".yaml" or ".html";

    /// <summary>Regenerate the living report, then return it with the whole viewable artifact set.</summary>
    public SdlcReportView RegenerateReport(string root, string slug) { lock (LockFor(root, slug)) { SdlcReport.Write(root, RequireFilesProject(root, slug)); return ReadReport(root, slug); } }

    /// <summary>
    /// Lists every text or image file under the project folder, sorted ordinally at each level and
    /// without reparse points or chat display files, stopping at 1000 paths, with the report text.
    /// </summary>
    public SdlcReportView ReadReport(string root, string slug)
    {
        RequireFilesProject(root, slug);
        var folder = Path.Combine(root, "sdlc", slug);
        var paths = new List<string>();
        void Walk(string dir)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir).Order(StringComparer.Ordinal))
            {
                // The cap stops the current folder; outer folders stop at their next entry because
                // they check the same list.
                if (paths.Count >= 1000) return;
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (attributes.HasFlag(FileAttributes.Directory)) { Walk(entry); continue; }
                if (Path.GetFileName(entry) == "chat-display.json") continue;
                // Include previewable text plus browser-native images. Arbitrary binaries
                // never enter this bounded artifact viewer.
                if (IsTextArtifact(entry) || ArtifactImageTypes.ContainsKey(Path.GetExtension(entry)))
                    paths.Add(Path.GetRelativePath(root, entry).Replace('\\', '/'));
            }
        }
        Walk(folder);
        return new SdlcReportView(ReadReportFile(root, slug, $"sdlc/{slug}/report.md"), paths);
    }

    public string ReadReportFile(string root, string slug, string relative)
    {
        // The path is validated first; only text extensions are readable here, up to 524,288
        // bytes.
        var path = RequireArtifactPath(root, slug, relative);
        if (!IsTextArtifact(path)) throw new SdlcProjectException("Choose a text artifact within this project's folder.");
        if (new FileInfo(path).Length > 524_288) throw new SdlcProjectException("This artifact is too large to preview.");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Image extensions, matched ignoring case, mapped to the MIME type sent with a preview.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ArtifactImageTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".webp"] = "image/webp",
        [".gif"] = "image/gif", [".svg"] = "image/svg+xml", [".bmp"] = "image/bmp", [".avif"] = "image/avif"
    };

    public SdlcArtifactPreview ReadArtifactPreview(string root, string slug, string relative)
    {
        var path = RequireArtifactPath(root, slug, relative);
        // Non-image files fall back to the text reader and its limits; images up to 10,485,760
        // bytes are returned as base64 with their MIME type.
        if (!ArtifactImageTypes.TryGetValue(Path.GetExtension(path), out var type)) return new(ReadReportFile(root, slug, relative));
        if (new FileInfo(path).Length > 10_485_760) throw new SdlcProjectException("Images must be 10 MB or smaller to preview.");
        return new(string.Empty, type, Convert.ToBase64String(File.ReadAllBytes(path)));
    }

    private string RequireArtifactPath(string root, string slug, string relative)
    {
        RequireFilesProject(root, slug);
        // The path must start with "sdlc/{slug}/", use only "/", contain no empty, ".", ".." or
        // rooted segment, not be a chat display file, and have a text or image extension.
        if (!relative.StartsWith($"sdlc/{slug}/", StringComparison.Ordinal) || relative.Contains('\\')
            || relative.Split('/').Any(part => part is "" or "." or ".." || Path.IsPathRooted(part))
            || Path.GetFileName(relative) == "chat-display.json"
            || (!IsTextArtifact(relative) && !ArtifactImageTypes.ContainsKey(Path.GetExtension(relative))))
            throw new SdlcProjectException("Choose a supported artifact within this project's folder.");
        var current = Path.GetFullPath(root);
        // Each segment is checked for a reparse point as the path is built, so no part of the
        // chain can redirect the read.
        foreach (var part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Report files cannot follow symbolic links.");
        }
        if (!File.Exists(current)) throw new SdlcProjectException("Report artifact not found.");
        return current;
    }

    /// <summary>
    /// Non-approved stages lose their test run and build evidence, and criteria checked by
    /// "garneto" for tests, builds or working-branch suites that were met are set back to unmet.
    /// </summary>
    public SdlcProjectView InvalidateTestFacts(string root, string slug)
        => Change(root, slug, (project, now) => { foreach (var stage in project.Stages.Where(stage => stage.Status != SdlcStageStatus.Approved)) { stage.LatestTestRun = null; stage.BuildEvidence = null;
                foreach (var criterion in stage.Acceptance.Where(c => c.Met
                    && c.CheckedBy == "garneto"
                    && c.Check is "tests-green" or "builds" or "suites-green-on-working-branch"))
                    SdlcStageFlow.CheckCriterion(project, stage.Key, criterion.Id, false, "garneto", "Repository revision changed; rerun validation.", now); } });

    /// <summary>Create the durable report folder for one test run.</summary>
    public string TestReportFolder(string root, string slug, string key, string runId)
    {
        // The run id follows the same character rule as slugs, so it cannot add path segments.
        ValidateChatKey(runId);
        var folder = Path.GetDirectoryName(ChatPath(root, slug, key))!;
        // test-runs and reports-{runId} are created one at a time, and each is refused if it is a
        // reparse point.
        foreach (var part in new[] { "test-runs", "reports-" + runId })
        {
            folder = Path.Combine(folder, part);
            if (Directory.Exists(folder) && File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Test reports cannot follow symbolic links.");
            Directory.CreateDirectory(folder);
        }
        return folder;
    }

    public SdlcProjectView SaveTestRun(string root, string slug, string key, SdlcTestRunSummary summary,
        IReadOnlyList<SdlcSuiteObservation> observations)
        => Change(root, slug, (project, now) =>
        {
            var stage = project.Stages.Single(s => s.Key == key);
            // A stage approved while suites ran is left untouched; the lambda throws before any
            // file is written.
            if (stage.Status == SdlcStageStatus.Approved)
                throw new SdlcProjectException("The stage was approved while suites ran. Its acceptance state was not changed; reopen it before rerunning tests.");
            var stageFolder = Path.GetDirectoryName(ChatPath(root, slug, key))!;
            var folder = Path.Combine(stageFolder, "test-runs");
            if (Directory.Exists(folder) && File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
                throw new SdlcProjectException("Test reports cannot follow symbolic links.");
            Directory.CreateDirectory(folder);
            // The summary's Path is set to the project-relative record file, and that path is
            // later stored as the verified run of bugs.
            summary = summary with { Path = $"sdlc/{slug}/stages/{key}/test-runs/{summary.Id}.json" };
            var file = Path.Combine(folder, summary.Id + ".json");
            // CreateNew makes a reused run id fail instead of overwriting an earlier record.
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
                JsonSerializer.Serialize(stream, new { summary, observations }, SdlcProjectFolder.Json);
            stage.LatestTestRun = summary;
            // QA runs also open bugs for failed tests through the same reentrant lock.
            if (stage.Kind == SdlcStageKind.Qa) RegisterQaFailures(root, slug, observations);
            foreach (var criterion in stage.Acceptance.Where(c => c.Check is "tests-green" or "builds"))
            {
                // "tests-green" follows AllPassed; "builds" is met when the run verified builds or
                // the stage already has build evidence from a task.
                var met = criterion.Check == "tests-green" ? summary.AllPassed : summary.BuildsVerified || stage.BuildEvidence is not null;
                // Criteria met by someone other than "garneto" are left alone. An unmet criterion
                // is set only when met, while a "garneto" criterion follows the result both ways:
                // a failed run turns it unmet.
                if (!criterion.Met || criterion.CheckedBy == "garneto")
                    if (met || criterion.CheckedBy == "garneto")
                        SdlcStageFlow.CheckCriterion(project, key, criterion.Id, met, "garneto",
                            $"{summary.Path}: {summary.Passed}/{summary.Suites} suites passed; {summary.Failed} failed; {summary.NotRun} did not run/compile.", now);
            }
        });


    /// <summary>
    /// Returns the first Development stage that is in progress or in review.
    /// </summary>
    private SdlcStage RequireDevelopment(SdlcProject project)
        => project.Stages.FirstOrDefault(stage => stage.Kind == SdlcStageKind.Development
                && stage.Status is SdlcStageStatus.InProgress or SdlcStageStatus.InReview)
            ?? throw new SdlcProjectException("Start the Development stage before running work items.");

    /// <summary>
    /// Same read, change, revision increment and write under the project lock as UpdateBug, applied
    /// to work-item files.
    /// </summary>
    private SdlcWorkItem UpdateItem(string root, string slug, string id, Func<SdlcWorkItem, SdlcWorkItem> update)
    {
        lock (LockFor(root, slug))
        {
            var current = ReadWorkItem(root, slug, id);
            var updated = update(current) with { Revision = current.Revision + 1 };
            WriteWorkItem(root, slug, updated);
            return updated;
        }
    }

    public async Task<SdlcWorkItem> StartWorkItemAsync(string root, string slug, string id,
        SdlcGit git, CancellationToken token)
    {
        // Verify the shared checkout before branch metadata is published.
        var gate = ApprovalLocks.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
        // Only one item may be in progress at a time, and the workspace must be on the working
        // branch with no uncommitted source changes.
        var project = RequireFilesProject(root, slug);
        RequireDevelopment(project);
        var repository = project.Repository ?? throw new SdlcProjectException("Connect the repository before starting an item.");
        if (string.IsNullOrWhiteSpace(repository.WorkingBranch))
            throw new SdlcProjectException("Select a working branch first.");
        var item = ReadWorkItem(root, slug, id);
        if (item.Status != "todo" || ListWorkItems(root, slug).Any(value => value.Status == "in-progress"))
            throw new SdlcProjectException("Finish the active work item before starting another.");
        var folder = await git.InspectAsync(root, token);
        if (!folder.IsRepository || folder.Branch != repository.WorkingBranch)
            throw new SdlcProjectException("Switch to the project's working branch before starting an item.");
        await git.RequireNoSourceChangesAsync(root, token);
        // Project metadata is committed on the working branch before a per-item branch is created,
        // so the new branch starts from a recorded checkpoint.
        await git.CommitAsync(root,
            new[]
            {
                $"sdlc/{slug}/work-items/{id}.md",
                $"sdlc/{slug}/project.json",
                $"sdlc/{slug}/report.md",
                $"sdlc/{slug}/schedule-history.md"
            }, $"sdlc({slug}): checkpoint {id} before branching", token);
        var branch = repository.WorkingBranch;
        // With per-item branching the branch is "sdlc/{slug}/{id}"; otherwise work happens
        // directly on the working branch.
        if (repository.BranchPerItem)
        {
            branch = $"sdlc/{slug}/{id}";
            await git.CreateBranchAsync(root, branch, repository.WorkingBranch, false, token);
        }
        return UpdateItem(root, slug, id, current =>
        {
            // The revision read before branching must still match, so an edit during branch
            // creation fails and leaves the branch to be inspected.
            if (current.Revision != item.Revision)
                throw new SdlcProjectException("Work item changed during branch creation; inspect the new branch before retrying.");
            return current with { Branch = branch, Status = "in-progress", StartedAt = clock.GetUtcNow(), GitState = "Branch ready locally; pushed on completion" };
        });
        }
        finally { gate.Release(); }
    }

    public SdlcWorkItem BindWorkItemTask(string root, string slug, string id, string workspaceId,
        WorkerTaskResponse task)
    {
        var project = RequireFilesProject(root, slug);
        var stage = RequireDevelopment(project);
        return UpdateItem(root, slug, id, item =>
        {
            // The task must come from this workspace's Development conversation and be created
            // after the item started.
            if (item.Status != "in-progress" || task.WorkspaceId != workspaceId
                || task.ConversationId != "sdlc-" + slug + "-" + stage.Key
                || item.StartedAt is null || task.CreatedAtUtc < item.StartedAt)
                throw new SdlcProjectException("This task cannot be associated with this work item.");
            // Bind only the first trigger, even when the browser later retries the request.
            if (item.TaskId is not null && item.TaskId != task.TaskId
                || ListWorkItems(root, slug).Any(other => other.Id != id && other.TaskId == task.TaskId))
                throw new SdlcProjectException("This task cannot be associated with this work item.");
            // Stores the bound task id; CompleteWorkItemAsync later accepts only this task.
            return item with { TaskId = task.TaskId };
        });
    }

    public async Task<SdlcWorkItem> CompleteWorkItemAsync(string root, string slug, string id,
        string workspaceId, WorkerTaskResponse task, SdlcGit git, CancellationToken token)
    {
        var gate = ApprovalLocks.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
        var project = RequireFilesProject(root, slug);
        var stage = RequireDevelopment(project);
        var item = ReadWorkItem(root, slug, id);
        // A retried completion repeats only the branch hand-off.
        if (item.Status == "in-review" && item.TaskId == task.TaskId)
            return await HandoffWorkItemAsync(root, slug, item, project, git, token);
        // Completion needs the bound task finished in the right conversation and workspace, and
        // the checkout on the item's branch.
        if (item.Status != "in-progress" || item.TaskId != task.TaskId || task.WorkspaceId != workspaceId
            || task.Status != "completed" || task.ConversationId != "sdlc-" + slug + "-" + stage.Key
            || task.CreatedAtUtc < item.StartedAt)
            throw new SdlcProjectException("Only the item's bound completed task can finish it.");
        var folder = await git.InspectAsync(root, token);
        if (folder.Branch != item.Branch)
            throw new SdlcProjectException("Switch to the item's branch before completing it.");
        // Changed paths come from the task's changedFiles strings with "\" turned into "/"; an
        // empty list stops before committing.
        var changed = task.Result is { ValueKind: JsonValueKind.Object } result
            && result.TryGetProperty("changedFiles", out var files) && files.ValueKind == JsonValueKind.Array
            ? files.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String)
                .Select(value => value.GetString()!.Replace('\\', '/')).ToArray()
            : Array.Empty<string>();
        if (changed.Length == 0)
            throw new SdlcProjectException("The task did not report changed files. Review its result before completing this item.");
        var commit = await git.CommitAsync(root,
            changed.Append($"sdlc/{slug}/work-items/{id}.md").ToArray(), $"sdlc({slug}): implement {id} — {item.Title}", token);
        // A null commit means git found nothing to commit, so the item stays in progress.
        if (commit is null)
            throw new SdlcProjectException("There were no changes to commit; the item remains in progress.");
        // From this point the item is in review; later metadata failures must never discard its commit.
        item = UpdateItem(root, slug, id, current => current with
        {
            Commit = commit,
            Status = "in-review",
            GitState = folder.Origin is null
                ? "No origin configured; implementation committed locally"
                : "Implementation committed; verify remote publication with PR status"
        });
        // Failures here are rewrapped so the message says the commit exists; a retry with the same
        // task goes straight to the hand-off.
        try
        {
            await git.CommitAsync(root, new[]
            {
                $"sdlc/{slug}/work-items/{id}.md"
            }, $"sdlc({slug}): record {id} implementation", token);
            if (folder.Origin is not null)
                await git.PushBranchAsync(root, item.Branch, token);
            return await HandoffWorkItemAsync(root, slug, item, project, git, token);
        }
        catch (SdlcProjectException)
        {
            throw new SdlcProjectException("Item " + id + " is committed and remains in review. Metadata, branch hand-off or push was not confirmed; inspect Git before retrying completion.");
        }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the item unchanged when work was done on the working branch or the checkout is
    /// already there; otherwise the checkout must still be on the item's branch.
    /// </summary>
    private async Task<SdlcWorkItem> HandoffWorkItemAsync(string root, string slug, SdlcWorkItem item,
        SdlcProject project, SdlcGit git, CancellationToken token)
    {
        // Direct work is already checked out on the project branch. Only a dedicated item
        // branch must be returned before downstream tools see one complete line.
        var repository = project.Repository!;
        if (item.Branch == repository.WorkingBranch)
            return item;
        var folder = await git.InspectAsync(root, token);
        if (folder.Branch == repository.WorkingBranch)
            return item;
        if (folder.Branch != item.Branch)
            throw new SdlcProjectException("Return to the item's branch to retry its metadata hand-off.");
        // Uncommitted source changes end the hand-off quietly, leaving the checkout on the item
        // branch with the item in review.
        try { await git.RequireNoSourceChangesAsync(root, token); }
        catch (SdlcProjectException) { return item; }
        // After switching, the in-review record is written again on the working branch and
        // committed with the project record and report, then pushed when there is an origin.
        await git.SwitchAsync(root, repository.WorkingBranch, token);
        lock (LockFor(root, slug)) WriteWorkItem(root, slug, item);
        await git.CommitAsync(root, new[]
        {
            $"sdlc/{slug}/work-items/{item.Id}.md",
            $"sdlc/{slug}/project.json",
            $"sdlc/{slug}/report.md"
        }, $"sdlc({slug}): record {item.Id} awaiting review", token);
        if (folder.Origin is not null)
            await git.PushAsync(root, token);
        return item;
    }

    public SdlcWorkItem RecordPullRequest(string root, string slug, string id, string url)
    {
        var project = RequireFilesProject(root, slug);
        // The URL must match the repository's remote as judged by SdlcPullRequests, and only an
        // in-review item can take one.
        SdlcPullRequests.ValidatePrUrl(project.Repository?.RemoteUrl ?? "", url);
        return UpdateItem(root, slug, id, item => item.Status != "in-review"
            ? throw new SdlcProjectException("Complete the item before recording its pull request.")
            : item with { Pr = url });
    }

    public async Task<SdlcWorkItem> VerifyDirectIntegrationAsync(string root, string slug, string id,
        SdlcGit git, CancellationToken token)
    {
        var gate = ApprovalLocks.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
        var project = RequireFilesProject(root, slug);
        RequireDevelopment(project);
        var item = ReadWorkItem(root, slug, id);
        var repo = project.Repository;
        // Direct integration is only for items done on the working branch with per-item branching
        // off.
        if (repo is null || repo.BranchPerItem || item.Status != "in-review" || item.Commit is null || item.Branch != repo.WorkingBranch)
            throw new SdlcProjectException("Direct integration review requires an in-review item implemented on the working branch with per-item branching disabled.");
        var folder = await git.InspectAsync(root, token);
        if (folder.Branch != repo.WorkingBranch)
            throw new SdlcProjectException("Return to the working branch before verifying integration.");
        await git.RequireNoSourceChangesAsync(root, token);
        // The implementation commit must be in the working branch's history, and with an origin
        // the local head must equal the remote head.
        if (!await git.ContainsCommitAsync(root, item.Commit, token))
            throw new SdlcProjectException("The implementation commit is not part of the working branch.");
        if (folder.Origin is not null && await git.HeadAsync(root, token) != await git.RemoteHeadAsync(root, repo.WorkingBranch, token))
            throw new SdlcProjectException("Publish the working branch before verifying direct integration.");
        // The revision read at the start must still match when the item is marked done.
        return UpdateItem(root, slug, id, current => current.Revision != item.Revision
            ? throw new SdlcProjectException("The work item changed during review; refresh before retrying.")
            : current with { Status = "done", GitState = folder.Origin is null
                ? "Direct integration reviewed; verified in local working-branch history"
                : "Direct integration reviewed; verified in published working-branch history" });
        }
        finally { gate.Release(); }
    }

    public SdlcWorkItem ApplyPullRequestState(string root, string slug, string id, SdlcPullRequestState state)
        => UpdateItem(root, slug, id, item =>
        {
            var repository = RequireFilesProject(root, slug).Repository;
            // The state must name this item's pull request, its branch as head, and
            // PullRequestsInto, or the working branch when that is unset, as base.
            if (item.Pr != state.Url || state.Head != item.Branch || state.Base != (repository?.PullRequestsInto ?? repository?.WorkingBranch))
                throw new SdlcProjectException("Provider status did not identify this item's pull request and expected head/base branches.");
            // Only "MERGED" changes the item; any other state returns it unchanged, though
            // UpdateItem still raises its revision.
            return state.State != "MERGED" ? item : item with { Status = "done", GitState = "Merged by provider" };
        });

    /// <summary>
    /// Same identity rule and folder checks as BugPath, with the "W-" prefix: "W-3" passes and
    /// "W-03" fails.
    /// </summary>
    private string WorkItemPath(string root, string slug, string? id = null)
    {
        RequireFilesProject(root, slug);
        if (id is not null && (!id.StartsWith("W-", StringComparison.Ordinal)
            || !int.TryParse(id.AsSpan(2), out var number) || number <= 0 || id != $"W-{number}"))
            throw new SdlcProjectException("Invalid work item identity.");
        var items = Path.Combine(root, "sdlc", slug, "work-items");
        if (Directory.Exists(items) && File.GetAttributes(items).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Work items cannot follow symbolic links.");
        Directory.CreateDirectory(items);
        var path = id is null ? items : Path.Combine(items, id + ".md");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new SdlcProjectException("Work items cannot follow symbolic links.");
        return path;
    }

    /// <summary>
    /// At most 1001 files are read, each through ReadWorkItem, sorted by number.
    /// </summary>
    public IReadOnlyList<SdlcWorkItem> ListWorkItems(string root, string slug)
    {
        lock (LockFor(root, slug))
            return Directory.EnumerateFiles(WorkItemPath(root, slug), "W-*.md").Take(1001)
                .Select(path => ReadWorkItem(root, slug, Path.GetFileNameWithoutExtension(path)))
                .OrderBy(item => int.Parse(item.Id.AsSpan(2))).ToArray();
    }

    /// <summary>
    /// Same front-matter format and size limit as bug files, with four allowed statuses and the
    /// work-item draft rules.
    /// </summary>
    public SdlcWorkItem ReadWorkItem(string root, string slug, string id)
    {
        var path = WorkItemPath(root, slug, id);
        if (!File.Exists(path)) throw new SdlcProjectException("Work item not found.");
        if (new FileInfo(path).Length > 131_072) throw new SdlcProjectException("Work item file is too large.");
        var text = File.ReadAllText(path).Replace("\r\n", "\n");
        int end = text.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (!text.StartsWith("---\n", StringComparison.Ordinal) || end < 0)
            throw new SdlcProjectException("Invalid work item front matter.");
        try
        {
            var item = JsonSerializer.Deserialize<SdlcWorkItem>(
                text[4..end], SdlcProjectFolder.Json) ?? throw new JsonException();
            if (item.Id != id || item.Status is not ("todo" or "in-progress" or "in-review" or "done"))
                throw new JsonException();
            SdlcWorkItems.Validate(new(item.Title, item.Description, item.Acceptance, item.Owner, item.Requirement));
            return item;
        }
        catch (JsonException)
        {
            throw new SdlcProjectException("Invalid work item front matter. Restore the canonical JSON-compatible YAML header.");
        }
    }

    /// <summary>
    /// Writes the JSON header then a Markdown body with title, description and "- " acceptance
    /// lines, through a hidden temp file, then regenerates the report.
    /// </summary>
    private void WriteWorkItem(string root, string slug, SdlcWorkItem item)
    {
        var path = WorkItemPath(root, slug, item.Id);
        var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, "---\n" + JsonSerializer.Serialize(item, SdlcProjectFolder.Json)
                + "\n---\n\n# " + item.Title + "\n\n" + item.Description + "\n\n## Acceptance\n\n"
                + string.Join("\n", item.Acceptance.Select(value => "- " + value)) + "\n");
            File.Move(temp, path, true);
            SdlcReport.Write(root, RequireFilesProject(root, slug));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// A null id creates a new item numbered one past the highest, up to 1000 items; otherwise the
    /// draft's ExpectedRevision must match the stored one.
    /// </summary>
    public SdlcWorkItem SaveWorkItem(string root, string slug, string? id, SdlcWorkItemDraft draft)
    {
        SdlcWorkItems.Validate(draft);
        lock (LockFor(root, slug))
        {
            SdlcWorkItem item;
            if (id is null)
            {
                var existing = ListWorkItems(root, slug);
                if (existing.Count >= 1000) throw new SdlcProjectException("The project has reached its 1000 work item limit.");
                // With W-2 and W-5 present the new id is W-6; with none it is W-1.
                id = "W-" + (existing.Select(value => int.Parse(value.Id.AsSpan(2))).DefaultIfEmpty(0).Max() + 1);
                item = new(id, draft.Title.Trim(), "todo", draft.Owner, null, null, draft.Requirement, clock.GetUtcNow(),
                    draft.Description, draft.Acceptance, 1, null, null, null, null);
            }
            else
            {
                item = ReadWorkItem(root, slug, id);
                if (draft.ExpectedRevision != item.Revision)
                    throw new SdlcProjectException("Work item changed; refresh before editing.");
                item = item with { Title = draft.Title.Trim(), Description = draft.Description, Acceptance = draft.Acceptance, Owner = draft.Owner, Requirement = draft.Requirement, Revision = item.Revision + 1 };
            }
            WriteWorkItem(root, slug, item);
            return item;
        }
    }

    public bool WorkItemsDone(string root, string slug)
    {
        var items = ListWorkItems(root, slug);
        // An empty list returns false, so a project with no work items never counts as done.
        return items.Count > 0 && items.All(item => item.Status == "done");
    }
}
