/*
 * Holds the agent-access policy name as a single string constant.
 */
namespace GarneTo.Api.Infrastructure.Auth;

public static class AuthPolicies
{
    public const string AgentAccess = "agent-access";
}
