namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Where this machine keeps a browser the harness can drive headlessly, NAMED
/// rather than found: the module to load and the executable to launch it with.
/// </summary>
/// <param name="PlaywrightModule">Path to the Playwright module to load.</param>
/// <param name="ExecutablePath">The browser to launch.</param>
public sealed record HarnessBrowserPaths(string PlaywrightModule, string ExecutablePath);

/// <summary>
/// What the browser harness can say about itself BEFORE it tries to launch
/// one: the runtime it found, or why there is none.
/// </summary>
/// <param name="Runtime">Paths to launch with, or <c>null</c> when there is none.</param>
/// <param name="Reason">
/// The refusal - a human-readable explanation of which requirement went unmet -
/// or <c>null</c> when there is a runtime.
/// </param>
public sealed record HarnessBrowserAvailability(HarnessBrowserPaths? Runtime, string? Reason = null);
