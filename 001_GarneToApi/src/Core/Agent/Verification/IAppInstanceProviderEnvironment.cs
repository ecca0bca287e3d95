/*
 * Resolves an app instance environment result from an agent request, synchronously.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IAppInstanceProviderEnvironment
{
    AppInstanceEnvironmentResult Resolve(AgentRequest request);
}
