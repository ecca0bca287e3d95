using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// What kind of step one fact of a scaffold progress describes. A kind, not a
/// message: a step is what people act on — they pause it, skip it, edit and
/// re-run the ones that failed — so each shape it can take has to be one they
/// can point at, rather than a sentence they have to read to tell apart.
/// </summary>
public enum ScaffoldProgressKind
{
    /// <summary>
    /// A kind per step shape, so a client can pause, skip or re-run a step by its kind rather than
    /// by parsing a message.
    /// </summary>
    Plan,
    Stage,
    File,
    Edit,
    Build,
    BuildStatus,
    Terminal,
    Verify,
    Repair,
    Decision,
    Note,
    PreviewReady,
    PreviewBlocked,
    ApiReady,
    FeatureAdded,
    /// <summary>
    /// A step ended — done, failed, or skipped — or was paused or resumed by the
    /// user. Correlates with the progress that announced the step's run start,
    /// which carries the same step id.
    /// </summary>
    StepLifecycle,
    /// <summary>
    /// Ends cleanup work; new kinds go before it if clients read the list in order.
    /// </summary>
    Cleanup
}
