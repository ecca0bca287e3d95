/*
 * Holds tunable test-execution limits and decides whether a test-first rule applies to a task; the
 * policy reads only Enabled and TestFirst from these options.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class TestExecutionOptions
{
    public const string SectionName = "TestExecution";

    public bool Enabled { get; set; } = true;

    public bool TestFirst { get; set; } = true;

    public bool RunBroaderTests { get; set; }

    public int MaxImpactedTests { get; set; } = 80;

    public int MaxTargetedProjects { get; set; } = 4;

    public int MaxTargetedClassesPerProject { get; set; } = 16;

    public int MaxTestsPerProjectFromStructure { get; set; } = 32;

    public int MaxGraphTraversalEdges { get; set; } = 600;

    public int CommandTimeoutSeconds { get; set; } = 300;

    public int MaxOutputChars { get; set; } = 12000;

    public int MaxFailures { get; set; } = 120;

    public int MaxSuggestedFixes { get; set; } = 24;
}

public static class TestFirstPolicy
{
    public static bool AppliesTo(
        TaskType? taskType,
        bool mayChangeFiles,
        TestExecutionOptions? options = null,
        bool? changesBehaviour = null,
        TaskType? originTaskType = null,
        bool fixWithoutFailingTest = false)
    {
        // Without options, defaults apply, so Enabled and TestFirst are both true.
        var o = options ?? new TestExecutionOptions();
        if (!o.Enabled || !o.TestFirst)
            return false;

        if (!mayChangeFiles) return false;
        if (fixWithoutFailingTest) return false;
        // A null value counts as unknown and does not decline; only an explicit false does.
        if (changesBehaviour == false) return false;

        // The pattern binds to originTaskType, so a Fix task qualifies when its origin is Fix or
        // null; a Fix task whose origin is any other type returns false.
        return (taskType == TaskType.Fix && originTaskType is TaskType.Fix or null);
    }
}
