using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Applies answer-only / discussion-only constraints to task selection.
/// Unexpressed task types do NOT imply answer-only behavior.
/// </summary>
public static class AnswerOnlyTaskType
{
    /// <summary>
    /// Same as the three-argument overload with runForbidsChanges false.
    /// </summary>
    public static TaskType Constrain(TaskType taskType, bool? mayChangeFiles)
        => Constrain(taskType, mayChangeFiles, runForbidsChanges: false);

    /// <summary>
    /// Constrain per user constraint precedence for the specific run.
    /// Task types that do not write are returned unchanged,
    /// but mayChangeFiles:false and runs that forbid changes
    /// replace write-capable selections with the read-only TaskType.Explain.
    /// </summary>
    public static TaskType Constrain(TaskType taskType, bool? mayChangeFiles, bool runForbidsChanges)
    {
        // Null means no user constraint, so only an explicit false or a run that forbids changes
        // goes on to the write check.
        if (mayChangeFiles != false && !runForbidsChanges) return taskType;
        if (!IsWriteTaskType(taskType)) return taskType;
        // Explain, not Generate: Generate is itself a write task type, and a forbidden run must
        // get a read-only one.
        return TaskType.Explain;
    }

    public static bool IsWriteTaskType(TaskType taskType)
        => taskType is TaskType.Generate
            or TaskType.BugFix
            or TaskType.Refactor
            or TaskType.Test
            or TaskType.TestPlusFix;
}
