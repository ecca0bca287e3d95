/*
 * Holds a red-gate outcome for one scenario test with its explanation; being a record, it compares
 * by value.
 */
using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Only Outcome, Test and Explanation are required; the other three default to null.
/// </summary>
public sealed record RedGateResult(
    RedGateOutcome Outcome,
    ScenarioTest Test,
    string Explanation,
    DeclaredTestSuite? Suite = null,
    string? RunOutput = null,
    IReadOnlyList<NeighbourFailure>? NeighbourFailures = null);
