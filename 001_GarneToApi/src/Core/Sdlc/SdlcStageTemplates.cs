/*
 * Maps a stage kind to the name of its document file and to its default acceptance checkpoints.
 * DefaultAcceptance pairs each text from Texts with an id chosen by kind and position. The ids
 * therefore depend on the order of the text lists. Kinds that are not listed fall back to a single
 * checkpoint built from the custom stage's DoneWhen.
 */
namespace GarneTo.Api.Core.Sdlc;

public static class SdlcStageTemplates
{
    /// <summary>
    /// Text of the first Repository checkpoint, which gets the id "repository-connected".
    /// </summary>
    private const string RepositoryConnectedText = "Repository connected and reachable";

    /// <summary>
    /// Kinds without an entry, such as CreateProject and Development, have no document and return
    /// null.
    /// </summary>
    public static string? DocumentFor(SdlcStageKind kind) => kind switch
    {
        SdlcStageKind.Design => "design.md",
        SdlcStageKind.Poc => "poc-report.md",
        SdlcStageKind.Qa => "test-plan.md",
        SdlcStageKind.Uat => "acceptance-checklist.md",
        SdlcStageKind.Release => "release-plan.md",
        SdlcStageKind.Repository => "repository-check.md",
        _ => null
    };

    /// The checkpoints a stage of this kind always carries.
    public static IReadOnlyList<(string Text, string? Id)> DefaultAcceptance(SdlcStageKind kind, SdlcCustomStage? custom) =>
        Texts(kind, custom).Select((text, index) => (
            Text: text,
            Id: kind switch
            {
                SdlcStageKind.Repository when index == 0 => "repository-connected",
                SdlcStageKind.Poc when index == 0 => "builds",
                SdlcStageKind.Poc when index == 1 => "tests-green",
                SdlcStageKind.Design when index == 2 => "human-sign-off",
                SdlcStageKind.Uat when index == 0 => "every-acceptance-item-signed",
                SdlcStageKind.Release when index == 0 => "release-pipeline-green",
                SdlcStageKind.Release when index == 3 => "production-approval",
                SdlcStageKind.Development when index == 0 => "work-items-done",
                SdlcStageKind.Development when index == 1 => "suites-green-on-working-branch",
                SdlcStageKind.Development when index == 2 => "no-open-high-bugs",
                SdlcStageKind.Qa when index == 1 => "tests-green",
                SdlcStageKind.Qa when index == 2 => "no-open-high-bugs",
                _ => null
            })).ToList();

    /// <summary>
    /// The default arm gives one checkpoint: the trimmed DoneWhen, or a generic text when custom is
    /// null or DoneWhen is blank.
    /// </summary>
    private static IReadOnlyList<string> Texts(SdlcStageKind kind, SdlcCustomStage? custom) => kind switch
    {
        SdlcStageKind.CreateProject =>
            ["Delivery date, every stage's planned finish and owners are set"],
        SdlcStageKind.Repository =>
            [RepositoryConnectedText, "Main branch protected: changes arrive through pull requests"],
        SdlcStageKind.Design =>
            ["Architecture, data model, API and risks are covered", "Every requirement is traced to the design", "Design reviewed by the architect"],
        SdlcStageKind.Poc =>
            ["Builds", "Its tests pass", "Shows the riskiest part of the design works"],
        SdlcStageKind.Development =>
            ["All planned work items merged", "Builds and every test passes on the main branch", "No open critical or high bugs"],
        SdlcStageKind.Qa =>
            ["Every planned test case run", "All test suites green", "No open critical or high bugs"],
        SdlcStageKind.Uat =>
            ["Every acceptance item signed by the stakeholders"],
        SdlcStageKind.Release =>
            ["Pipeline green on the release commit", "Release notes written", "Rollback plan ready", "Production approval given"],
        _ => [string.IsNullOrWhiteSpace(custom?.DoneWhen) ? "Done as described for this stage" : custom!.DoneWhen.Trim()]
    };
}
