namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// The target a generated app is built for. One vocabulary for the whole
/// scaffold path — the selection, the plan, the verification, the source
/// templates and the client contract — so a new target is a new constant and a
/// branch, not a new set of coincidences between separate copies of a word.
/// </summary>
public static class ScaffoldPlatforms
{
    /// <summary>
    /// Lowercase words shared by selection, plan, verification, templates and client; changing one
    /// breaks every place that compares it.
    /// </summary>
    public const string Web = "web";
    public const string Android = "android";
    public const string Ios = "ios";

    /// <summary>
    /// Module id added when the target is Android.
    /// </summary>
    public const string AndroidModuleId = "capacitor-android";
}
