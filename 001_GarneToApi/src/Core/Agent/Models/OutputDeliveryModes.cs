/*
 * String constants for how output is delivered: a chat reply, a workspace document, or a plan
 * followed by implementation.
 */
namespace GarneTo.Api.Core.Agent.Models;

public static class OutputDeliveryModes
{
    public const string ChatResponse = "chatResponse";
    public const string WorkspaceDocument = "workspaceDocument";
    public const string PlanThenImplement = "planThenImplement";
}
