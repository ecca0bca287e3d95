/*
 * Asks a model provider for a correction to a failed action; the result may be null.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IActionCorrector
{
    Task<ActionCorrection?> CorrectAsync(ILLMProvider provider, FailedAction action, CancellationToken cancellationToken);
}
