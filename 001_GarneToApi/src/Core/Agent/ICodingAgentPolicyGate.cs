/*
 * Policy gate for commands, paths and models, plus a default-model decision from local use, task
 * type and prompt type.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICodingAgentPolicyGate
{
    AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory);
    AgentPolicyDecision EvaluatePath(string path);
    AgentPolicyDecision EvaluateModel(string modelId);
    ModelPolicyDecision EvaluateDefaultModel(bool useLocal, TaskType? taskType, string? promptType = null);
}
