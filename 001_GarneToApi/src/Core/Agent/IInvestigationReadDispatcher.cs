/*
 * Runs one investigation read call against a workspace root string and passes the originating
 * investigation request along. Its token parameter has no default.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Dispatches investigation read calls.
/// </summary>
public interface IInvestigationReadDispatcher
{
    Task<InvestigationReadResult> ExecuteReadAsync(
        InvestigationReadCall call,
        LlmInvestigationRequest request,
        string root,
        CancellationToken token);
}
