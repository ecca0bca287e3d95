using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes the throwaway script the planner asked verification to Run, or declines
/// to name one: a vague method name is declined rather than guessed,
/// so the answer is either a script that was probably what the user meant or the
/// question that says which one it was.
///
/// One model tier, not two, and no fallback: the deterministic step it replaced
/// ran whatever a tool already had an answer for, and calling the model inside it
/// would have doubled the turn's spend on work it could not check.
/// </summary>
public interface IReproductionScriptAuthor
{
    /// <summary>
    /// May return a declined script with a question instead of guessing a vague name.
    /// </summary>
    Task<ReproductionScript> WriteAsync(
        ReproductionScriptRequest request,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
