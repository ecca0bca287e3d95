/*
 * Checks that an SDLC design flow matches a stored project, stage and conversation, then builds
 * the folder and document limits for its artifacts. The static resolver does the checks, and the
 * injected resolver passes its clock through and turns project errors into flow rejections.
 */
namespace GarneTo.Api.Core.Sdlc;

using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Contracts.Worker;

/// <summary>
/// Confines an SDLC design document to its stage folder and singular root document.
/// The client only supplies the flow identity; filesystem paths are created here.
/// </summary>
public static class SdlcArtifactDestination
{
    public static ArtifactDestinationPolicy Resolve(
        string workspace,
        string conversation,
        WorkerArtifactFlow flow,
        TimeProvider clock)
    {
        // Kind must be exactly "sdlcDesign", and the slug and stage key must not be blank, before
        // the workspace is read.
        if (flow.Kind != "sdlcDesign" || string.IsNullOrWhiteSpace(flow.ProjectSlug)
            || string.IsNullOrWhiteSpace(flow.StageKey))
        {
            throw new SdlcProjectException("Unknown or incomplete artifact destination flow.");
        }

        SdlcProject project = new SdlcProjectService(clock).Get(workspace, flow.ProjectSlug)?.Project
            ?? throw new SdlcProjectNotFoundException(flow.ProjectSlug);
        // SingleOrDefault throws if two stages share the key; a missing stage gives null, which
        // then fails the Design check.
        SdlcStage? stage = project.Stages.SingleOrDefault(stage => stage.Key == flow.StageKey);
        // The conversation id must follow the stage, e.g. project "shop" with stage "design"
        // requires "sdlc-shop-design".
        if (stage?.Kind != SdlcStageKind.Design
            || conversation != $"sdlc-{project.Slug}-{stage.Key}")
        {
            throw new SdlcProjectException(
                "The artifact destination must match the active Design stage and conversation.");
        }

        // The path uses the stored slug and stage key, so clients choose no folders themselves.
        return new ArtifactDestinationPolicy(
            $"sdlc/{project.Slug}/stages/{stage.Key}",
            ["architecture", "tech-design", "mockups", "system-flow", "summary"],
            stage.Document);
    }
}

public sealed class SdlcArtifactFlowResolver(TimeProvider clock) : IArtifactFlowResolver
{
    public ArtifactDestinationPolicy Resolve(
        string workspaceRoot,
        string conversationId,
        WorkerArtifactFlow flow)
    {
        try { return SdlcArtifactDestination.Resolve(workspaceRoot, conversationId, flow, clock); }
        catch (SdlcProjectException exception)
        {
            // The original project error is kept as the inner exception.
            throw new ArtifactFlowRejectedException(exception.Message, exception);
        }
    }
}
