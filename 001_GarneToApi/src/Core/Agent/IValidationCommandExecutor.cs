/*
 * Runs one validation command from tool, fileName, arguments and working directory strings. The
 * run is bounded by a timeout in seconds and a maximum output length in characters.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IValidationCommandExecutor
{
    Task<ValidationCommandExecution> ExecuteAsync(
        string tool,
        string fileName,
        string arguments,
        string workingDirectory,
        int timeoutSeconds,
        int maxOutputChars,
        CancellationToken cancellationToken = default);
}
