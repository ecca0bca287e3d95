using GarneTo.Api.Core.Agent.Approval;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// The gate is optional and defaults to null.
/// </summary>
public sealed class CliScenarioRunner(IActionGate? actions = null)
{
    private readonly IActionGate? actions = actions;
}
