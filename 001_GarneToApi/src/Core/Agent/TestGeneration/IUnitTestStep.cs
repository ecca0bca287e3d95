namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// One numbered step on the run's own timeline — an active progress event through
/// <see cref="Status.IAgentStatusPublisher"/> — which is how work shows itself
/// elsewhere in this agent.
///
/// A writing step that reports nothing lives or dies silent, and a model unit tests
/// exactly when it is running something heavy, so the gap right after the subject
/// file is read is spent not showing anything.
/// </summary>
public interface IUnitTestStep
{
    /// <summary>
    /// What the step ended doing, for a later reader: <c>found</c> a file,
    /// <c>promoted</c> to a dependency, <c>written</c> a draft for review, <c>ran</c>
    /// and passed, or <c>failed</c> and is being repaired. Null when the outcome
    /// carries nothing the step's own message did not already say.
    /// </summary>
    void Finish(string outcome, string? detail = null);
}
