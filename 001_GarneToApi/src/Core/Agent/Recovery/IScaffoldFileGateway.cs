/*
 * Reads, edits and deletes scaffold files by paths relative to a workspace root; apply and delete
 * each return a list of strings.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IScaffoldFileGateway
{
    string Read(string workspaceRoot, string relativePath);

    IReadOnlyList<string> Apply(
        string workspaceRoot,
        IReadOnlyList<ScaffoldFileEdit> edits);

    IReadOnlyList<string> Delete(
        string workspaceRoot,
        IReadOnlyList<string> relativePaths);
}
