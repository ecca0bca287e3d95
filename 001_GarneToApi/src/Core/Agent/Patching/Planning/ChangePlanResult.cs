using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Tasks;
using GarneTo.Api.Core.Coding;
using GarneTo.Api.Core.Logging;
using GarneTo.Api.Core.LlmGateway;
using GarneTo.Api.Core.LlmGateway.Models;
using GarneTo.Api.Core.Project;
using GarneTo.Api.Core.Workspace.Files;
using GarneTo.Api.Core.Workspace.Indexing;
using GarneTo.Api.Core.Workspace.Profiles;
using GarneTo.Contracts.Agent.Project;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

public sealed class ChangePlanResult
{
    /// <summary>
    /// Success false with RequiresClarification true means the planner needs a user answer, not
    /// that it failed outright.
    /// </summary>
    public bool Success { get; init; }
    public ChangePlan? Plan { get; init; }
    public bool RequiresClarification { get; init; }
    public string? ClarificationMessage { get; init; }
}
