using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>One script, as written: where it goes, what runs it, what it is, and what it is meant to show.</summary>
/// <param name="FileName">The script's file name, as the model gave it.</param>
/// <param name="Interpreter">The program that runs it, by name.</param>
/// <param name="Content">The script itself.</param>
/// <param name="Why">One line: what a person reads to know what this reproduces.</param>
public sealed record ReproductionScript(string FileName, string Interpreter, string Content, string Why);

/// <summary>
/// Writes a reproduction script that exercises the project's own code and shows the reported problem when
/// it runs. The author never executes anything — the gate does.
/// </summary>
public interface IReproductionScriptAuthor
{
    /// <summary>Asks for a script, or returns null when none comes back usable.</summary>
    Task<ReproductionScript?> WriteAsync(ReproductionScriptRequest request, ILLMProvider provider, CancellationToken cancellationToken);
}
