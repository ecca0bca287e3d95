using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Готовое дерево проекта для встроенного редактора.
/// </summary>
public sealed record WorkspaceTreeResponse(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("entries")] IReadOnlyList<WorkspaceTreeEntry> Entries);

/// <summary>
/// Узел дерева проекта с каталогами и файлами.
/// </summary>
public sealed record WorkspaceTreeEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("children")] IReadOnlyList<WorkspaceTreeEntry>? Children = null);
