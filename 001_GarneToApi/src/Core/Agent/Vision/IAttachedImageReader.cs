/*
 * Reads attached images with a question for a task type and returns text; ResolveRoute picks a
 * VisionRoute from the own-key flag and provider id.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Vision;

public interface IAttachedImageReader
{
    VisionRoute ResolveRoute(bool useOwnKey, string providerId);

    Task<string> ReadAsync(
        IReadOnlyList<AgentImageAttachment> images,
        bool useOwnKey,
        string providerId,
        TaskType taskType,
        string question,
        CancellationToken cancellationToken);
}
