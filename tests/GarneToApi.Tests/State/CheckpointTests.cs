/*
 * Covers file checkpoints with rollback, and investigation checkpoints. CheckpointManager records
 * a task's files, MarkAgentChangedFile records what the agent wrote, and RollbackManager restores
 * files from the checkpoint. Without force, rollback skips a file whose content no longer matches
 * the agent's recorded version; with force, it overwrites it. The investigation test saves two
 * records and reads them back through a second store instance, keyed by session and workspace.
 */
using GarneTo.Api.Core.Agent.Checkpoints;
using Xunit;

namespace GarneToApi.Tests.State;

public class CheckpointTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-checkpoint-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The helper is named File, so the calls inside must name System.IO.File in full.
    /// </summary>
    private string File(string name, string content)
    {
        var path = Path.Combine(_root, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Rollback_restores_what_the_agent_changed_and_spares_the_rest()
    {
        var changed = File("changed.cs", "original");
        var userEdited = File("user.cs", "original user");
        var untouched = File("untouched.cs", "as is");
        var checkpoints = new CheckpointManager();
        // new.cs does not exist yet; the checkpoint is later expected to hold only the three files
        // that do.
        checkpoints.CreateCheckpoint("task-1", new[] { changed, userEdited, untouched, Path.Combine(_root, "new.cs") });

        System.IO.File.WriteAllText(changed, "agent version");
        checkpoints.MarkAgentChangedFile("task-1", changed, "agent version");
        // The recorded agent text is never written to user.cs, whose content then changes to a
        // user edit.
        checkpoints.MarkAgentChangedFile("task-1", userEdited, "agent version of user");
        System.IO.File.WriteAllText(userEdited, "the user edited it after the agent");

        var result = new RollbackManager(checkpoints).Rollback("task-1");

        Assert.Equal("original", System.IO.File.ReadAllText(changed));
        Assert.Equal("the user edited it after the agent", System.IO.File.ReadAllText(userEdited));
        // Worked case: changed.cs is restored; user.cs, edited after the agent, and untouched.cs,
        // never marked, make the 2 skipped.
        Assert.Equal(1, result.RestoredFiles);
        Assert.Equal(2, result.SkippedFiles);
        // "TASK-1" finds task-1, so task ids are expected to compare without regard to case.
        Assert.Equal(3, checkpoints.GetLatest("TASK-1")!.Files.Count);
    }

    [Fact]
    public void Forced_rollback_overwrites_a_user_edit_and_no_checkpoint_is_an_error()
    {
        var path = File("a.cs", "original");
        var checkpoints = new CheckpointManager();
        checkpoints.CreateCheckpoint("task-2", new[] { path });
        checkpoints.MarkAgentChangedFile("task-2", path, "agent");
        System.IO.File.WriteAllText(path, "user");

        // Forcing restores the original even though the file holds a user edit.
        var result = new RollbackManager(checkpoints).Rollback("task-2", allowOverwriteUserModifiedFiles: true);

        Assert.Equal(1, result.RestoredFiles);
        Assert.Equal("original", System.IO.File.ReadAllText(path));
        // Rolling back a task with no checkpoint throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new RollbackManager(checkpoints).Rollback("unknown"));
    }

    [Fact]
    public void Investigation_checkpoints_are_saved_and_the_newest_resumable_one_is_restored()
    {
        var store = new InvestigationCheckpointStore();
        // A fresh store reads back what an earlier instance saved, so a unique session keeps
        // records from other runs apart.
        var session = "session-" + Guid.NewGuid().ToString("N");
        store.Save(new InvestigationCheckpointRecord
        {
            SessionId = session, WorkspaceRoot = _root, ContinuationObjective = "resume me",
            Status = InvestigationCheckpointStatus.PartialResumeAvailable, SavedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-5)
        });
        store.Save(new InvestigationCheckpointRecord
        {
            SessionId = session, WorkspaceRoot = _root, ContinuationObjective = "done",
            Status = InvestigationCheckpointStatus.Completed, SavedAtUtc = DateTimeOffset.UtcNow
        });

        var reopened = new InvestigationCheckpointStore();

        // The newest record is the Completed one, while the newest resumable one is the older
        // partial record.
        Assert.Equal("done", reopened.TryGetLatest(session, _root)!.ContinuationObjective);
        Assert.Equal("resume me", reopened.TryGetLatestResumable(session, _root)!.ContinuationObjective);
        Assert.Equal(2, reopened.ListCheckpointIds(session, _root).Count);
        // A different session finds nothing.
        Assert.Null(reopened.TryGetLatest("other-" + session, _root));
    }
}
