/*
 * Describes a run to the user through an LLM provider the caller passes in, once at intake and
 * once for the outcome.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Narration;

public interface IRunNarrator
{
    /// <summary>
    /// The deliverable path may be null here, and the conversation and existing document default to
    /// null.
    /// </summary>
    Task<RunIntakeNarration> DescribeIntakeAsync(
        string objective,
        string? deliverablePath,
        ILLMProvider provider,
        CancellationToken cancellationToken,
        string? conversation = null,
        string? existingDocument = null);

    /// <summary>
    /// Here the deliverable path is required and the produced content is passed in.
    /// </summary>
    Task<RunOutcomeNarration> DescribeOutcomeAsync(
        string objective,
        string deliverablePath,
        string producedContent,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
