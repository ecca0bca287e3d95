namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <param name="TemplateId">A pinned template id; it bypasses scoring.</param>
/// <param name="AppDepth">"poc" or "full"; anything else means no depth filter.</param>
public sealed record ScaffoldTemplateSelectionRequest(
    string Objective,
    string? TemplateId = null,
    string? AppDepth = null);

public sealed record ScaffoldTemplateSelectionCandidate(ScaffoldTemplate Template, int Score);

/// <param name="Selected">The pick, or null when nothing met the bar or the top two were too close.</param>
/// <param name="NeedsClarification">The top two were within the ambiguity delta.</param>
public sealed record ScaffoldTemplateSelectionDecision(
    ScaffoldTemplate? Selected,
    IReadOnlyList<ScaffoldTemplateSelectionCandidate> Candidates,
    bool NeedsClarification,
    string Reason);

/// <summary>Keyword selection of a starter template from the registry.</summary>
public interface IScaffoldTemplateSelector
{
    ScaffoldTemplate? Select(ScaffoldTemplateSelectionRequest request);

    ScaffoldTemplateSelectionDecision Evaluate(ScaffoldTemplateSelectionRequest request);

    IReadOnlyList<ScaffoldTemplate> GetDomainChoices(string? appDepth = null);
}
