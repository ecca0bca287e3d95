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
    /// replace write-capable selections with TaskType.Generate.
    /// </summary>
    public static TaskType Constrain(TaskType taskType, bool? mayChangeFiles, bool runForbidsChanges)
    {
        // Null means no user constraint, so only an explicit false or a run that forbids changes
        // goes on to the write check.
        if (mayChangeFiles != false && !runForbidsChanges) return taskType;
        if (!IsWriteTaskType(taskType)) return taskType;
        // Generate is itself a write task type, so a forbidden run still returns a write-capable
        // type rather than a read-only one.
        return TaskType.Generate;
    }

    public static bool IsWriteTaskType(TaskType taskType)
        => taskType is TaskType.Generate
            or TaskType.BugFix
            or TaskType.Refactor
            or TaskType.Test
            or TaskType.TestPlusFix;
}
