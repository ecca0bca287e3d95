/*
 * Task types by which budgets, policies and failure classification are resolved.
 */
namespace GarneTo.Api.Core.Agent.Models;

public enum TaskType
{
    Plan,
    Generate,
    Fix,
    Modify,
    Validate,
    Review,
    Explain,
    Search,
    Question,
    Analyze,
    Investigate,
    Inspect,
    Debug,
    Edit,
    CodeEdit,
    PatchGeneration,
    Create,
    Refactor,
    Optimize,
    Repair,
    BugFix,
    Test,
    Tests,
    TestPlusFix,
    RepoModify,
    MultiFileModify,
    MultiFileEdit,
    BuildSolution,
    /// <summary>
    /// None and Unknown come last, so the zero default is Plan, not None.
    /// </summary>
    None,
    Unknown
}
