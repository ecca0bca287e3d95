/*
 * Immutable record holding one CLI scenario step: its id, action and claim, plus optional
 * parameters that default to null when omitted.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record CliScenarioStep(string Id, string Action, string Claim, string? Text = null, string? Until = null,
    string? Expected = null, string? Comparison = null, int? ExpectedExitCode = null);
