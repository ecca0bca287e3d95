using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// No-op trace writer – discards all traces.
/// Used as a safe default when no real trace writer is registered.
/// </summary>
public sealed class NullLlmTraceWriter : ILLMTraceWriter
{
    /// <summary>
    /// Use the shared instance; the constructor is private.
    /// </summary>
    public static readonly NullLlmTraceWriter Instance = new();

    private NullLlmTraceWriter() { }

    /// <summary>
    /// Empty path signals that no trace file exists.
    /// </summary>
    public string TraceFilePath => string.Empty;

    public Task WriteAsync(string entryType, object metadata, string content, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task WriteCanonicalTraceAsync(CanonicalTraceEntry entry, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
