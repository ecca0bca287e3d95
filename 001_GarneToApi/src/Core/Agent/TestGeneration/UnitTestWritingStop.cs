namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Why one unit test region could not yield a runnable draft, so
/// <see cref="UnitTestWritingResult.Finding"/> can say "unit test step stopped
/// because …" instead of a bare "failed".
///
/// A squashing writer stored a null draft as failed — under the same red as a
/// draft that ran and failed — and the step emitted nothing for the two causes
/// of the stop to be distinguished from each other, so
/// every stop, whether the
/// environment could not author a target or the author declined to name one, read as a generic
/// draft failure. These are the causes a unit region can stop on; a scenario
/// region has its own across <c>ScenarioVerificationService</c> /
/// <c>RedGateOutcome</c>, which is why there is no umbrella 'Failed' case.
/// </summary>
public enum UnitTestWritingStop
{
    /// <summary>
    /// A draft was present but unusable (failed to compile, or nothing was
    /// writable), or it had not been written at all — in which case
    /// <c>Finding</c> keeps its "produced no usable draft" wording. Also what a
    /// boolean <c>false</c> passed down means.
    /// </summary>
    None,

    /// <summary>
    /// No test framework was found to write a target against.
    /// </summary>
    NoFramework,
    /// <summary>
    /// Setup for the framework was refused, so nothing was written.
    /// </summary>
    SetupRefused,
    /// <summary>
    /// The framework install ran and failed.
    /// </summary>
    InstallFailed
}
