/*
 * Describes a versioned prompt template: its purpose, input and output schemas, template text and
 * metadata.
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public sealed class PromptTemplate
{
    public string Id { get; init; } = string.Empty;

    public PromptVersion Version { get; init; } = new(1, 0);

    public string AuditId => $"{Id}@{Version}";

    public string Purpose { get; init; } = string.Empty;

    public string InputSchema { get; init; } = "{}";

    public string OutputSchema { get; init; } = "{}";

    public string TemplateText { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Metadata { get; init; }
        = new Dictionary<string, string>();
}
