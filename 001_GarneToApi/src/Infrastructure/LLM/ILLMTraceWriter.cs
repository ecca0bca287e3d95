/*
 * Writes LLM trace entries, either free-form type, metadata and content or canonical entries, and
 * exposes the trace file path.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public interface ILLMTraceWriter
{
    Task WriteAsync(string entryType, object metadata, string content, CancellationToken cancellationToken = default);

    Task WriteCanonicalTraceAsync(CanonicalTraceEntry entry, CancellationToken cancellationToken = default);

    string TraceFilePath { get; }
}
