/*
 * Holds interjections per task id; the deferred members have defaults, so an implementation
 * without deferral reports nothing deferred, drains an empty list and throws NotSupportedException
 * from Defer.
 */
namespace GarneTo.Api.Core.Agent.Interjection;

public interface IAgentInterjectionQueue
{
    void Enqueue(string taskId, AgentInterjection interjection);

    bool HasPending(string taskId);

    IReadOnlyList<AgentInterjection> Drain(string taskId);

    void Clear(string taskId);

    bool SupportsDeferredContinuations => false;

    bool HasDeferred(string taskId) => false;

    void Defer(string taskId, ClassifiedInterjection message) => throw new NotSupportedException();

    IReadOnlyList<ClassifiedInterjection> DrainDeferred(string taskId) => [];
}

public sealed record ClassifiedInterjection(
    AgentInterjection Message,
    InterjectionClassification Classification);
