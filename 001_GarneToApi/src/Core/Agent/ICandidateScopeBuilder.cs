/*
 * Builds a candidate scope selection from an LLM investigation request.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICandidateScopeBuilder
{
    CandidateScopeSelection Build(LlmInvestigationRequest request);
}
