namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>One surface bundle for a scenario (Browser or Cli), or the reason it cannot run.</summary>
public sealed record AppScenarioPlan(
    AppInstancePlan? App = null,
    BrowserScenarioPlan? Browser = null,
    CliScenarioPlan? Cli = null,
    string? CannotRunBecause = null);

/// <summary>Author result: a run-ready plan, or the failure that refused it.</summary>
public sealed record AppScenarioAuthorResult(AppScenarioPlan? Plan, string? Failure = null);
