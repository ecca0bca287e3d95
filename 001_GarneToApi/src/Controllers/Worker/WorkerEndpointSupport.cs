/*
 * Manages one open workspace folder for the Worker and exposes approval settings over HTTP. Open
 * validates a folder and stores it as the single current grant under a lock. Every later file
 * operation calls CurrentGrant or ResolveFile, so Open must come first; otherwise it fails with
 * 409 workspace_not_open. ResolveFile also keeps each relative path inside that root. Failures are
 * thrown as WorkerEndpointException with an HTTP status and a short code. Saves and
 * approval-setting updates both use optimistic concurrency: a stale original text or version
 * yields 409 rather than overwriting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Infrastructure.Persistence;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Carries an HTTP status and a machine-readable code next to the human message, so one exception
/// type can describe every workspace failure; the approval controller passes it to the Error
/// helper.
/// </summary>
public sealed class WorkerEndpointException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
}

public sealed class TransitionalWorkerWorkspaceService :
    ITransitionalWorkerWorkspaceService
{
    /// <summary>
    /// Directories with these names are left out of the tree unless showTechnicalFiles is set.
    /// Matching ignores case, so "Node_Modules" is hidden too, and it applies only to directories,
    /// never to files with these names.
    /// </summary>
    private static readonly HashSet<string> TechnicalDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".next",
        ".vs",
        ".vscode",
        "bin",
        "dist",
        "node_modules",
        "obj",
        "out",
        "release"
    };
    /// <summary>
    /// Maps a data URL media type to the extension of the saved file; any type not listed here is
    /// rejected as unsupported_image, and image/jpeg is saved as .jpg.
    /// </summary>
    private static readonly Dictionary<string, string> GeneratedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png",
        ["image/svg+xml"] = ".svg",
        ["image/jpeg"] = ".jpg",
        ["image/webp"] = ".webp",
        ["image/gif"] = ".gif"
    };

    /// <summary>
    /// The single open workspace: an id hashed from the canonical root, the folder's own name for
    /// display, and the root path all other paths are resolved against.
    /// </summary>
    private sealed record WorkspaceGrant(
        string WorkspaceId,
        string DisplayName,
        string Root);

    /// <summary>
    /// Guards _current; only one workspace is open at a time, and a later Open replaces the earlier
    /// grant.
    /// </summary>
    private readonly object _sync = new();
    private WorkspaceGrant? _current;

    public OpenWorkspaceResponse Open(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "workspace_root_required",
                "Workspace root is required.");
        }

        // Canonicalizes the root so "C:\work\" and "C:\work" give the same string, and therefore
        // the same workspace id.
        var root = Path.GetFullPath(workspaceRoot.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(root))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status404NotFound,
                "workspace_not_found",
                "Workspace directory does not exist.");
        }

        // Reject the folder now (rather than on first use) if the Windows
        // account running the Worker can't read it.
        if (!CanList(root))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status403Forbidden,
                "workspace_access_denied",
                "GarneTo cannot read this folder: your account does not have access to it. " +
                "Choose a folder you can open, or ask for access to this one.");
        }

        // The id depends only on the root, so reopening the same folder yields the same id that
        // RequireRoot later compares against.
        var grant = new WorkspaceGrant(
            CreateWorkspaceId(root),
            new DirectoryInfo(root).Name,
            root);
        lock (_sync)
        {
            _current = grant;
        }

        // Runs only after the grant is published and only for an Open that passed every check.
        GarneTo.Api.Core.Agent.AgentStateFolder.KeepOutOfGit(root);
        return new OpenWorkspaceResponse(grant.WorkspaceId, grant.DisplayName, grant.Root);
    }

    public CurrentWorkspaceResponse? GetCurrent()
    {
        lock (_sync)
        {
            // Returns a fresh response built from the grant, or null when nothing is open.
            return _current is { } grant
                ? new CurrentWorkspaceResponse(
                    grant.WorkspaceId,
                    grant.DisplayName,
                    grant.Root)
                : null;
        }
    }

    public bool Close()
    {
        lock (_sync)
        {
            // Reports whether a workspace was actually closed, so a second Close in a row returns
            // false.
            var hadWorkspace = _current is not null;
            _current = null;
            return hadWorkspace;
        }
    }

    public WorkspaceTreeResponse GetTree(bool showTechnicalFiles)
    {
        var current = CurrentGrant();

        // The counter is shared through ref across the whole recursion, so the 20,000-entry cap
        // covers the entire tree, not each directory.
        var count = 0;
        var entries = Enumerate(current.Root, current.Root, showTechnicalFiles, 0, ref count);

        return new WorkspaceTreeResponse(current.WorkspaceId, entries);
    }

    public WorkspaceFileResponse ReadFile(string relativePath)
    {
        // Rejects absolute or escaping paths, and a closed workspace, before the disk is touched.
        var (grant, path, normalized) = ResolveFile(relativePath);
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
        {
            // The file may simply not exist, or it may be a directory (or
            // entry) the worker account can't list (e.g. another user's
            // Documents folder): .Exists is false for an unreadable path
            // either way. Check whether its parent is readable to tell the
            // two apart, so the first failure the user sees is an honest
            // access message.
            var parentDirectory = Path.GetDirectoryName(path);
            // Reports access denied only when the parent exists but cannot be listed; a missing
            // parent or a listable one falls through to 404.
            if (parentDirectory is not null && Directory.Exists(parentDirectory) && !CanList(parentDirectory))
            {
                throw FileAccessDenied(normalized);
            }

            throw new WorkerEndpointException(StatusCodes.Status404NotFound, "workspace_file_not_found", "Workspace file does not exist.");
        }

        // The limit is the file length in bytes, not characters.
        if (fileInfo.Length > 2_000_000)
        {
            throw new WorkerEndpointException(StatusCodes.Status413PayloadTooLarge, "workspace_file_too_large", "This file is too large to preview safely.");
        }

        try
        {
            return new WorkspaceFileResponse(
                fileInfo.Name,
                normalized,
                fileInfo.Extension.ToLowerInvariant(),
                File.ReadAllText(path));
        }
        catch (UnauthorizedAccessException)
        {
            throw FileAccessDenied(normalized);
        }
    }

    /// <summary>
    /// Builds the 403 exception without throwing it, so callers write "throw FileAccessDenied(...)"
    /// and the catch block and the missing-file branch share one message.
    /// </summary>
    private static WorkerEndpointException FileAccessDenied(string relativePath) =>
        new(
            StatusCodes.Status403Forbidden,
            "workspace_file_access_denied",
            $"GarneTo cannot read {relativePath}: your account does not have access to it.");

    /// <summary>
    /// Whether the account running this worker can list the directory's
    /// contents. .NET surfaces a denied folder (e.g. another user's Documents)
    /// as an UnauthorizedAccessException when the enumerator is pulled, not
    /// when EnumerateFileSystemEntries is called, so pulling the first
    /// entry is what actually tests access.
    /// </summary>
    private static bool CanList(string directory)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(directory).GetEnumerator();
            // The result of MoveNext is ignored: an empty directory returns false yet still counts
            // as listable, since only an access exception means it cannot be listed.
            entries.MoveNext();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void SaveFile(string workspaceId, string relativePath, string originalContent, string content)
    {
        // The whole save runs under _sync, so the open workspace cannot change mid-save and two
        // saves cannot interleave. The lock is re-entrant, so the nested CurrentGrant locks inside
        // RequireRoot and ResolveFile do not deadlock.
        lock (_sync)
        {
            // A blank workspaceId makes RequireRoot return without comparing ids, so the save then
            // targets whichever workspace is open.
            RequireRoot(workspaceId);
            var (grant, path, _) = ResolveFile(relativePath);
        var segment = path;
        // Walks from the file up to the root and refuses the edit if any segment is a reparse
        // point, such as a symbolic link or junction. GetAttributes throws on a path that does not
        // exist, so this requires the file to exist.
        while (segment != grant.Root)
        {
            if ((File.GetAttributes(segment) & FileAttributes.ReparsePoint) != 0)
            {
                throw new WorkerEndpointException(StatusCodes.Status403Forbidden, "linked_file", "Editing linked files is not supported.");
            }

            segment = Path.GetDirectoryName(segment)!;
        }

        // Both the current file and the new content are capped at 2,000,000 bytes; the new content
        // is measured as UTF-8 whatever encoding the file actually uses.
        if (new FileInfo(path).Length > 2_000_000 || Encoding.UTF8.GetByteCount(content) > 2_000_000)
        {
            throw new WorkerEndpointException(StatusCodes.Status413PayloadTooLarge, "file_too_large", "This file is too large to edit.");
        }
        // Reads as BOM-less UTF-8 unless a byte order mark says otherwise. CurrentEncoding, read
        // after ReadToEnd, holds the detected encoding and is reused for the write, so the file
        // keeps its encoding.
        using (var reader = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
        {
            var disk = reader.ReadToEnd();
            var encoding = reader.CurrentEncoding;
            // Releases the file handle before File.Move replaces the file; the later Dispose from
            // using is then a no-op.
            reader.Close();
            // Compares the whole decoded text ordinally with what the client started from, so any
            // outside change, even to line endings alone, gives 409 and nothing is written.
            if (!string.Equals(disk, originalContent, StringComparison.Ordinal))
            {
                throw new WorkerEndpointException(StatusCodes.Status409Conflict, "file_changed", "The file changed on disk. Reopen it before saving; your draft has been retained.");
            }

            // The new text goes to a uniquely named temp file beside the target and is then moved
            // over it, so the target is replaced in one step. After a successful move the temp
            // file no longer exists, so the finally block only cleans up after a failed write or
            // move.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, content, encoding);
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            }
        }
    }

    public WorkspaceAssetResponse? ReadAsset(string relativePath)
    {
        // Unlike ReadFile, a missing file, a file over 5,000,000 bytes or a non-image returns null
        // instead of throwing; path escapes and a closed workspace still throw.
        var (_, path, normalized) = ResolveFile(relativePath);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 5_000_000)
        {
            return null;
        }

        // The media type comes from the extension alone, not the file's bytes; .jpeg and .jpg both
        // map to image/jpeg.
        var mediaType = info.Extension.ToLowerInvariant() switch
        {
            ".gif" => "image/gif",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            _ => null
        };

        return mediaType is null
            ? null
            : new WorkspaceAssetResponse(
                normalized,
                mediaType,
                Convert.ToBase64String(File.ReadAllBytes(path)));
    }

    public SaveFeedbackScreenshotResponse SaveFeedbackScreenshot(string dataUrl)
    {
        const string Prefix = "data:image/png;base64,";
        // Only base64 PNG data URLs are accepted, with the prefix matched case-insensitively.
        if (!dataUrl.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "invalid_screenshot",
                "A PNG data URL is required.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(dataUrl[Prefix.Length..]);
        }
        catch (FormatException)
        {
            throw new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "invalid_screenshot",
                "The screenshot is not valid base64 data.");
        }

        // The 8,000,000-byte limit applies to the decoded bytes, not the base64 text.
        if (bytes.Length > 8_000_000)
        {
            throw new WorkerEndpointException(
                StatusCodes.Status413PayloadTooLarge,
                "screenshot_too_large",
                "The preview screenshot is too large to save safely.");
        }

        // The workspace is required only after the payload validates, so malformed input gets 400
        // even when no workspace is open.
        var current = CurrentGrant();

        var directory = Path.Combine(current.Root, ".misato", "feedback");
        Directory.CreateDirectory(directory);
        // The timestamp uses hyphens instead of colons and goes down to 100-nanosecond ticks. The
        // returned path uses forward slashes and is converted to the OS separator only for the
        // write.
        var fileName = $".misato/feedback/preview-{DateTimeOffset.UtcNow:yyyy-MM-ddTHH-mm-ss-fffffffZ}.png";
        File.WriteAllBytes(
            Path.Combine(current.Root, fileName.Replace('/', Path.DirectorySeparatorChar)),
            bytes);

        return new SaveFeedbackScreenshotResponse(fileName);
    }

    public SaveGeneratedImageResponse SaveGeneratedImage(string dataUrl, string fileName)
    {
        // Accepts either base64 or a charset form; Singleline lets the payload span newlines, and
        // IgnoreCase is why the media type is lowercased before the lookup.
        var match = System.Text.RegularExpressions.Regex.Match(
            dataUrl ?? string.Empty,
            "^data:(?<media>image/[a-z0-9.+-]+);(?<encoding>base64|charset=[a-z0-9-]+),(?<payload>.*)$",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            throw new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "invalid_image",
                "An image data URL is required.");
        }

        var mediaType = match.Groups["media"].Value.ToLowerInvariant();
        if (!GeneratedImageExtensions.TryGetValue(mediaType, out var extension))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status400BadRequest,
                "unsupported_image",
                $"{mediaType} cannot be saved as a workspace image.");
        }

        byte[] bytes;
        var payload = match.Groups["payload"].Value;
        if (match.Groups["encoding"].Value.Equals("base64", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                bytes = Convert.FromBase64String(payload);
            }
            catch (FormatException)
            {
                throw new WorkerEndpointException(
                    StatusCodes.Status400BadRequest,
                    "invalid_image",
                    "The image is not valid base64 data.");
            }
        }
        else
        {
            // The charset form is treated as percent-encoded text, such as SVG markup, and is
            // stored as UTF-8 whatever charset the URL declares.
            bytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        }

        if (bytes.Length > 8_000_000)
        {
            throw new WorkerEndpointException(
                StatusCodes.Status413PayloadTooLarge,
                "image_too_large",
                "The image is too large to save safely.");
        }

        var current = CurrentGrant();

        var directory = Path.Combine(current.Root, "assets");
        Directory.CreateDirectory(directory);

        var stem = SanitizeGeneratedImageStem(fileName);
        var relativePath = $"assets/{stem}{extension}";
        var absolutePath = Path.Combine(current.Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // Numbering starts at 2: if assets/logo.png exists, the next tries are assets/logo-2.png,
        // then assets/logo-3.png, until a free name is found.
        var collision = 2;
        while (File.Exists(absolutePath))
        {
            relativePath = $"assets/{stem}-{collision++}{extension}";
            absolutePath = Path.Combine(current.Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        File.WriteAllBytes(absolutePath, bytes);
        return new SaveGeneratedImageResponse(relativePath);
    }

    /// <summary>
    /// Keep user-provided names, but drop any trailing file extension (the saved
    /// extension always comes from the image type) and all path content.
    /// </summary>
    private static string SanitizeGeneratedImageStem(string fileName)
    {
        // Example: "../My Logo!.PNG" gives "My Logo!", the replace gives "My-Logo-", and the trim
        // gives "My-Logo". An empty or all-symbol name falls back to a timestamped name; anything
        // longer is cut to 60 characters.
        var raw = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        var safe = System.Text.RegularExpressions.Regex
            .Replace(raw, "[^A-Za-z0-9._-]+", "-")
            .Trim('-', '.');
        return string.IsNullOrWhiteSpace(safe)
            ? $"generated-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}"
            : safe[..Math.Min(safe.Length, 60)];
    }

    /// <summary>
    /// A blank id returns an empty string without checking that any workspace is open. Any other id
    /// must equal the current workspace's id, or the call fails with 409 workspace_mismatch.
    /// </summary>
    public string RequireRoot(string workspaceId)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            return string.Empty;
        }

        var current = CurrentGrant();
        if (!string.Equals(current.WorkspaceId, workspaceId, StringComparison.Ordinal))
        {
            throw new WorkerEndpointException(
                StatusCodes.Status409Conflict,
                "workspace_mismatch",
                "The task workspace is not the currently opened workspace.");
        }

        return current.Root;
    }

    private WorkspaceGrant CurrentGrant()
    {
        lock (_sync)
        {
            return _current ?? throw new WorkerEndpointException(
                StatusCodes.Status409Conflict,
                "workspace_not_open",
                "Open a workspace before using this operation.");
        }
    }

    private (WorkspaceGrant Grant, string Path, string RelativePath) ResolveFile(string relativePath)
    {
        // Rooted paths are rejected first because Path.Combine would otherwise discard the root
        // and return the absolute path unchanged.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new WorkerEndpointException(StatusCodes.Status400BadRequest, "invalid_workspace_path", "A relative workspace file path is required.");
        }

        var current = CurrentGrant();

        // GetFullPath collapses "..": with root "/w", the path "src/../../x" becomes "/x", whose
        // relative form "../x" is rejected. Accepted paths are returned with forward slashes.
        var path = Path.GetFullPath(Path.Combine(current.Root, relativePath));
        var relative = Path.GetRelativePath(current.Root, path);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new WorkerEndpointException(StatusCodes.Status403Forbidden, "workspace_path_escape", "The requested path is outside the open workspace.");
        }

        return (current, path, relative.Replace('\\', '/'));
    }

    private static IReadOnlyList<WorkspaceTreeEntry> Enumerate(
        string root,
        string directory,
        bool showTechnicalFiles,
        int depth,
        ref int count)
    {
        // Past depth 20 or 20,000 entries, a directory still appears in its parent's list but with
        // no children.
        if (depth >= 20 || count >= 20_000)
        {
            return [];
        }

        var entries = new List<WorkspaceTreeEntry>();
        IEnumerable<FileSystemInfo> infos;
        try
        {
            // Sorting on "is FileInfo" puts directories before files (false sorts before true),
            // then names case-insensitively. ToArray forces enumeration inside the try, so access
            // errors are caught here.
            infos = new DirectoryInfo(directory)
                .EnumerateFileSystemInfos()
                .OrderBy(entry => entry is FileInfo)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            // The Worker runs under a specific Windows account that may
            // not have rights to, e.g., another user's Documents folder;
            // skip the entry instead of failing the whole tree load.
            return entries;
        }
        catch (IOException)
        {
            return entries;
        }

        foreach (var entry in infos)
        {
            // Every entry counts, including skipped technical directories, and the post-increment
            // check stops after 20,000 entries across the whole tree.
            if (count++ >= 20_000)
            {
                break;
            }

            if (!showTechnicalFiles && entry is DirectoryInfo && TechnicalDirectories.Contains(entry.Name))
            {
                continue;
            }

            var path = Path.GetRelativePath(root, entry.FullName).Replace('\\', '/');
            if (entry is DirectoryInfo directoryInfo)
            {
                // Linked directories are listed but never descended into, so a link cannot pull
                // outside or repeated content into the tree.
                var reparsePoint = directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
                entries.Add(new WorkspaceTreeEntry(
                    entry.Name,
                    path,
                    "directory",
                    reparsePoint
                        ? Array.Empty<WorkspaceTreeEntry>()
                        : Enumerate(root, entry.FullName, showTechnicalFiles, depth + 1, ref count)));
            }
            else
            {
                // Files carry null children, while directories always carry a list, possibly
                // empty, which lets clients tell the two apart.
                entries.Add(new WorkspaceTreeEntry(entry.Name, path, "file", null));
            }
        }

        return entries;
    }

    private static string CreateWorkspaceId(string canonicalRoot)
    {
        // Uppercasing on Windows gives paths that differ only in case the same id; the result is
        // 64 lowercase hex characters from SHA-256 over UTF-8 bytes.
        var comparable = OperatingSystem.IsWindows()
            ? canonicalRoot.ToUpperInvariant()
            : canonicalRoot;

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(comparable)))
            .ToLowerInvariant();
    }

}

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/approval-settings")]
public sealed class WorkerApprovalController(IApprovalSettingsStore settingsStore) : WorkerControllerSupport
{
    [HttpGet]
    public ActionResult<ApprovalSettingsResponse> Get([FromQuery] string? mode)
    {
        try
        {
            // An unknown or malformed mode surfaces as ArgumentException from the store and is
            // mapped to 400 invalid_experience_mode.
            return Ok(new ApprovalSettingsResponse(settingsStore.Get(mode)));
        }
        catch (ArgumentException exception)
        {
            return Error(
                new WorkerEndpointException(
                    StatusCodes.Status400BadRequest,
                    "invalid_experience_mode",
                    exception.Message));
        }
    }

    [HttpPut]
    public ActionResult<ApprovalSettingsResponse> Put(
        [FromQuery] string? mode,
        [FromBody] UpdateApprovalSettingsRequest request)
    {
        try
        {
            var result = settingsStore.Save(mode, request.ExpectedVersion, request.Settings);
            var response = new ApprovalSettingsResponse(result.Settings);
            // When the store reports the save did not happen, the client gets 409 with the
            // settings the store returned instead of 200.
            return result.Saved ? Ok(response) : Conflict(response);
        }
        catch (ArgumentException exception)
        {
            return Error(
                new WorkerEndpointException(
                    StatusCodes.Status400BadRequest,
                    "invalid_approval_settings",
                    exception.Message));
        }
    }
}

public sealed record ApprovalSettingsResponse(ApprovalSettings Settings);

/// <summary>
/// ExpectedVersion is the settings version the client last read; the store uses it to decide
/// whether the save goes through.
/// </summary>
public sealed record UpdateApprovalSettingsRequest(
    int ExpectedVersion,
    ApprovalSettings Settings);
