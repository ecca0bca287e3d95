/*
 * Saves run resume state, then looks it up or clears it by session id and workspace root, both
 * nullable.
 */
namespace GarneTo.Api.Core.Agent.Interjection;

public interface IRunResumeStateStore
{
    void Save(RunResumeState state);

    RunResumeState? TryGet(string? sessionId, string? workspaceRoot);

    void Clear(string? sessionId, string? workspaceRoot);
}
