/*
 * Evaluates one assertion context and returns a list of assertion results, which may hold several
 * entries.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IEvaluationAssertion
{
    IReadOnlyList<AgentEvaluationAssertionResult> Evaluate(EvaluationAssertionContext context);
}
