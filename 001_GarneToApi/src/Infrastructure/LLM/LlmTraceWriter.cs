/*
 * Appends LLM trace records as delimited text blocks to llm-provider-trace.log in the worker logs
 * folder under the content root. WriteCanonicalTraceAsync builds a sanitized copy of a canonical
 * trace entry and serializes it to compact web-style JSON. It then hands that JSON to WriteAsync
 * as the block content, with run, session, stage and task type as header metadata. Every header
 * field and the content pass through the redaction service before writing. A per-instance
 * semaphore lets only one append run at a time.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Infrastructure.Observability;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class LlmTraceWriter : ILLMTraceWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly ILogger<LlmTraceWriter> _logger;
    private readonly ILogRedactionService _redaction;
    private readonly ObservabilityOptions _options;
    /// <summary>
    /// Held only around the file append, so concurrent writes through this instance do not
    /// interleave their blocks.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Builds a default LogRedactionService and options with RawSensitivePayloadLoggingEnabled set
    /// to true, so canonical traces written through this constructor keep redacted raw and parsed
    /// model output instead of hashes.
    /// </summary>
    public LlmTraceWriter(IHostEnvironment environment, ILogger<LlmTraceWriter> logger)
        : this(
            environment,
            logger,
            new LogRedactionService(),
            Microsoft.Extensions.Options.Options.Create(new ObservabilityOptions { RawSensitivePayloadLoggingEnabled = true }))
    {
    }

    public LlmTraceWriter(
        IHostEnvironment environment,
        ILogger<LlmTraceWriter> logger,
        ILogRedactionService redaction,
        IOptions<ObservabilityOptions> options)
    {
        _logger = logger;
        _redaction = redaction;
        _options = options.Value;
        TraceFilePath = Path.Combine(
            WorkerStoragePaths.Logs(environment.ContentRootPath),
            "llm-provider-trace.log");
    }

    public string TraceFilePath { get; }

    public async Task WriteAsync(
        string entryType,
        object metadata,
        string content,
        CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(TraceFilePath);
        // GetDirectoryName returns null for a root path; in that case the entry is dropped without
        // error.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        Directory.CreateDirectory(directory);
        var builder = new StringBuilder();
        builder.AppendLine("===== LLM TRACE START =====");
        builder.AppendLine($"timestampUtc: {DateTime.UtcNow:O}");
        builder.AppendLine($"entryType: {_redaction.Redact(entryType, 128)}");
        builder.AppendLine($"metadata: {_redaction.Redact(JsonSerializer.Serialize(metadata, JsonOptions), 4096)}");
        builder.AppendLine("content:");
        builder.AppendLine(_redaction.Redact(content, 32000));
        builder.AppendLine("===== LLM TRACE END =====");
        builder.AppendLine();

        // The block is fully built before waiting, so the lock covers only the disk write.
        // Cancellation while waiting throws before the try begins, so Release is not reached.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await File.AppendAllTextAsync(TraceFilePath, builder.ToString(), Encoding.UTF8, cancellationToken);
        }
        catch (Exception exception)
        {
            // Write failures, including cancellation during the append, are logged as warnings and
            // swallowed, so a failed append does not fail the caller.
            _logger.LogWarning(exception, "Failed to write LLM trace entry to {TraceFilePath}", TraceFilePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WriteCanonicalTraceAsync(CanonicalTraceEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var sanitizedEntry = SanitizeCanonicalTraceEntry(entry);
        var content = JsonSerializer.Serialize(sanitizedEntry, JsonOptions);
        await WriteAsync(
            "canonical-trace",
            new { sanitizedEntry.RunId, sanitizedEntry.SessionId, sanitizedEntry.Stage, sanitizedEntry.TaskType },
            content,
            cancellationToken);
    }

    /// <summary>
    /// Copies the entry field by field and replaces null scope and template lists with empty
    /// arrays. With raw payload logging on, raw and parsed model outputs are redacted and then cut
    /// to 12000 characters; with it off, each becomes "sha256:" plus the redaction service's hash.
    /// Metadata is redacted into a case-insensitive dictionary, which throws if redacted keys
    /// differ only by case.
    /// </summary>
    private CanonicalTraceEntry SanitizeCanonicalTraceEntry(CanonicalTraceEntry entry)
        => new()
        {
            RunId = entry.RunId,
            SessionId = entry.SessionId,
            Stage = entry.Stage,
            TaskType = entry.TaskType,
            CanonicalRequestEnvelope = entry.CanonicalRequestEnvelope,
            FinalClassifiedIntent = entry.FinalClassifiedIntent,
            FinalResolvedScope = entry.FinalResolvedScope ?? Array.Empty<string>(),
            ChosenTemplates = entry.ChosenTemplates ?? Array.Empty<string>(),
            PromptCharCount = entry.PromptCharCount,
            PromptHash = entry.PromptHash,
            RawModelOutput = _options.RawSensitivePayloadLoggingEnabled
                ? Truncate(_redaction.Redact(entry.RawModelOutput, 65536), 12000)
                : "sha256:" + _redaction.Hash(entry.RawModelOutput),
            ParsedStructuredOutput = _options.RawSensitivePayloadLoggingEnabled
                ? Truncate(_redaction.Redact(entry.ParsedStructuredOutput, 65536), 12000)
                : "sha256:" + _redaction.Hash(entry.ParsedStructuredOutput),
            CanonicalResponseEnvelope = entry.CanonicalResponseEnvelope,
            ValidationResult = entry.ValidationResult,
            Metadata = new Dictionary<string, string>(_redaction.RedactMetadata(entry.Metadata), StringComparer.OrdinalIgnoreCase)
        };

    /// <summary>
    /// Null, empty or whitespace values come back unchanged. For example, 12500 characters with a
    /// limit of 12000 become the first 12000 followed by a newline and a truncation marker.
    /// </summary>
    private static string Truncate(string value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (value.Length <= maxChars)
        {
            return value;
        }

        return value[..maxChars] + "\n... (truncated)";
    }
}
