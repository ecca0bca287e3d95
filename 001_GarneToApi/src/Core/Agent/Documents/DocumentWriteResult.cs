namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>What writing a design document returned to the model. IsEdit lets the caller tell a whole-file
/// create_document apart from an edit (find/replace OR open_document + a full rewrite) - without it a rewrite
/// reads as a create_document.</summary>
public sealed record DocumentWriteResult(
    bool Succeeded,
    string Message,
    string? Path,
    bool IsEdit,
    int LinesAdded = 0,
    int LinesRemoved = 0,
    string? Diff = null,
    int FileLineCount = 0);
