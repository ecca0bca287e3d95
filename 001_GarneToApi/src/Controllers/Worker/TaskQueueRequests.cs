/*
 * Request bodies for the conversation task queue endpoints; each carries the session and workspace
 * pair that selects a queue.
 */
namespace GarneTo.Api.Controllers.Worker
{
    public sealed record TaskQueueRequest(string SessionId, string WorkspaceRoot);
    public sealed record TaskQueueAddRequest(string SessionId, string WorkspaceRoot, string Text, string Placement);
    public sealed record TaskQueueMoveRequest(string SessionId, string WorkspaceRoot, string Placement);
    public sealed record TaskQueueFinishRequest(string SessionId, string WorkspaceRoot, string State);
}
