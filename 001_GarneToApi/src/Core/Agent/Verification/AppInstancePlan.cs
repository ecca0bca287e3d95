namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// How to start the target: the runtime, its arguments, where it runs and what it prints when ready.
/// </summary>
public sealed record AppInstancePlan(
    string Runtime,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    string ReadySignal,
    string? RuntimeDirectory = null,
    bool UsesCurrentProvider = false);

/// <summary>
/// An instance that is running, or a reason it is not.
/// </summary>
public sealed record AppInstanceLaunchResult(
    OwnedAppInstance? Instance,
    string? Reason = null);
