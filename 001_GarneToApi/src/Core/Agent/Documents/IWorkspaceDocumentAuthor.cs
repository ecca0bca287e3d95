using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>
/// Returns the written document as text. Progress reporting is optional.
/// </summary>
public interface IWorkspaceDocumentAuthor
{
    // onProgress, when supplied, is awaited with a one-line description of
    // each section before it is generated.
    Task<string> WriteAsync(
        WorkspaceDocumentRequest request,
        ILLMProvider provider,
        CancellationToken cancellationToken,
        Func<string, Task>? onProgress = null);
}
