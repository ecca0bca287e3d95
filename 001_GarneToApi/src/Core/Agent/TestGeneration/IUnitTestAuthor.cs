using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes, repairs, and exposes AI unit tests against real source.
///
/// Every call is a one-shot exchange that reads nothing but what it is handed:
/// the subject's actual source, one example test from the same framework and
/// directory, and the framework's own configuration. There is no persona, no
/// memory, and no tool — the model writes text, and it writes that text about
/// code shown to it rather than about code it imagined.
/// </summary>
public interface IUnitTestAuthor
{
    /// <param name="request">
    /// The words the user tasked this writing with ("write me unit test cases for
    /// RetryAsync") — handed to the model beside the subject's own source as the
    /// test's rationale: a person reading why a test exists reads
    /// the request, not a restatement of the model's own coverage label.
    /// </param>
    Task<UnitTestDraft> WriteAsync(
        string request,
        PlannedTest test,
        IReadOnlyList<UnitSource> sources,
        string? existingTest,
        DeclaredTestSuite? suite,
        string? exampleTest,
        ILLMProvider provider,
        CancellationToken cancellationToken);

    /// <summary>
    /// Repairs a failing draft using the failure text, sources and setup files.
    /// </summary>
    Task<UnitTestRepair> RepairAsync(
        UnitTestDraft test,
        string failure,
        IReadOnlyList<UnitSource> sources,
        IReadOnlyList<UnitSource> setupFiles,
        DeclaredTestSuite? suite,
        ILLMProvider provider,
        CancellationToken cancellationToken);

    /// <summary>
    /// Not a second prompt re-explaining the rule: the model cannot satisfy
    /// "prefer cheap components" from prose when it is the model that
    /// synthesised the dependency, and a valid answer is an unchanged draft
    /// saying so. Applying <see cref="UnitTestDraft.Decisions"/> is the
    /// author's, not the model's.
    /// </summary>
    Task<UnitTestDraft> ExposeAsync(
        UnitTestDraft test,
        IReadOnlyList<UnitSource> sources,
        DeclaredTestSuite? suite,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
