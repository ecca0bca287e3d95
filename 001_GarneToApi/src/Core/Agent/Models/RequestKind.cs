namespace GarneTo.Api.Core.Agent.Models;

/// <summary>The canonical intents a request resolves to, by the names the intent classifier allows.</summary>
public enum RequestKind
{
    RepoAnalysis,
    RepoPlan,
    RepoModify,
    RepoScaffold,
    RunCommand,
    ArtifactSynthesis,
    Explain,
    ExampleOnly,
    GenerateStandaloneArtifact,
}
