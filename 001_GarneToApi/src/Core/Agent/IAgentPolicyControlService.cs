/*
 * Policy decisions for commands, paths and model ids, plus redaction of text content.
 */
namespace GarneTo.Api.Core.Agent;

public interface IAgentPolicyControlService
{
    AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory);
    AgentPolicyDecision EvaluatePath(string path);
    AgentPolicyDecision EvaluateModel(string modelId);
    string Redact(string content);
}
