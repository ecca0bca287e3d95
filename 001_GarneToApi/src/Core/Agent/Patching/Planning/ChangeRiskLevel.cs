/*
 * Risk of a planned change: low, medium or high; Low is the default.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public enum ChangeRiskLevel
{
    Low,
    Medium,
    High,
}
