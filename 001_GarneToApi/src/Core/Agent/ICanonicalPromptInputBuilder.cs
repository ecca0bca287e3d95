/*
 * Builds canonical prompt input from an intent and task type. Build also takes a canonical request
 * envelope, while BuildFromIntent works without one.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICanonicalPromptInputBuilder
{
    CanonicalPromptInput Build(
        GarneTo.Api.Core.Agent.Models.CanonicalRequestEnvelope envelope,
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        GarneTo.Api.Core.Agent.Models.TaskType taskType);

    CanonicalPromptInput BuildFromIntent(
        GarneTo.Api.Core.Agent.Models.AgentIntent intent,
        GarneTo.Api.Core.Agent.Models.TaskType taskType);
}
