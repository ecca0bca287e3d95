/*
 * Contract for one current workspace on the worker path: it opens and closes a root, reports the
 * current one, lists the tree and reads and saves files and assets. It also stores data-URL images
 * and maps a workspace id to its root. GetCurrent and Close take no id.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

public interface ITransitionalWorkerWorkspaceService
{
    OpenWorkspaceResponse Open(string workspaceRoot);
    CurrentWorkspaceResponse GetCurrent();
    bool Close();
    WorkspaceTreeResponse GetTree(bool showTechnicalFiles);
    WorkspaceFileResponse ReadFile(string relativePath);
    void SaveFile(string workspaceId, string relativePath, string originalContent, string content);
    WorkspaceAssetResponse ReadAsset(string relativePath);
    SaveFeedbackScreenshotResponse SaveFeedbackScreenshot(string dataUrl);
    SaveGeneratedImageResponse SaveGeneratedImage(string dataUrl, string fileName);
    string RequireRoot(string workspaceId);
}
