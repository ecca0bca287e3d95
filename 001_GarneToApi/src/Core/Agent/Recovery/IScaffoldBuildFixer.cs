/*
 * Asynchronously proposes a fix for a scaffold build from a fix request.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Recovery;

public interface IScaffoldBuildFixer
{
    Task<ScaffoldFixResult> ProposeFixAsync(
        ScaffoldFixRequest request,
        CancellationToken cancellationToken = default);
}
