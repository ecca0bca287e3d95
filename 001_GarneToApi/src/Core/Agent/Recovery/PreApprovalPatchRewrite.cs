/*
 * Folds repaired file contents into an agent response's pending approval patches. A patch already
 * aimed at the same path gets new proposed content, hash and diff, while any other path gets a new
 * patch modeled on the first existing record. The response's combined diff is then rebuilt from
 * every patch's diff.
 */
using System.Security.Cryptography;
using System.Text;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching.Engine;

namespace GarneTo.Api.Core.Agent.Recovery;

public static class PreApprovalPatchRewrite
{
    public static void Apply(
        AgentResponse response,
        string workspaceRoot,
        IReadOnlyDictionary<string, string> changedContents)
    {
        // With nothing changed the response is left as it was, including its Diff.
        if (changedContents.Count == 0)
        {
            return;
        }

        var records = response.PendingApprovalPatches.ToList();
        // Supplies TaskId, ApprovalId and WorkspaceRoot for appended patches; when there are no
        // records, these fall back to the response's ApprovalId and the workspaceRoot argument.
        var template = records.FirstOrDefault();

        foreach (var (path, proposed) in changedContents)
        {
            // A missing or unreadable workspace file reads as empty, so the diff shows the whole
            // file as added.
            var original = ReadOrEmpty(workspaceRoot, path);
            var diff = PatchApplicationEngine.BuildUnifiedDiff(path, original, proposed);

            // Paths match after unifying separators and trimming leading slashes, ignoring case.
            var existingIndex = records.FindIndex(patch =>
                string.Equals(Normalize(patch.TargetPath), Normalize(path), StringComparison.OrdinalIgnoreCase));

            if (existingIndex >= 0)
            {
                var prior = records[existingIndex];
                // OriginalHash is carried over from the prior record, so only the proposed side of
                // the patch changes.
                records[existingIndex] = new PendingApprovalPatch
                {
                    TaskId = prior.TaskId,
                    ApprovalId = prior.ApprovalId,
                    PatchId = prior.PatchId,
                    WorkspaceRoot = prior.WorkspaceRoot,
                    TargetPath = prior.TargetPath,
                    OriginalHash = prior.OriginalHash,
                    ProposedHash = Sha256Hex(proposed),
                    ProposedContent = proposed,
                    Diff = diff
                };
                continue;
            }

            records.Add(new PendingApprovalPatch
            {
                TaskId = template?.TaskId ?? string.Empty,
                ApprovalId = template?.ApprovalId ?? response.ApprovalId ?? string.Empty,
                PatchId = $"{template?.ApprovalId ?? response.ApprovalId}:compile-repair:{records.Count}",
                WorkspaceRoot = template?.WorkspaceRoot ?? workspaceRoot,
                TargetPath = Normalize(path),
                OriginalHash = Sha256Hex(original),
                ProposedHash = Sha256Hex(proposed),
                ProposedContent = proposed,
                Diff = diff
            });
        }

        response.PendingApprovalPatches = records;
        var combined = new StringBuilder();
        foreach (var patch in records.Select(patch => patch.Diff).Where(diff => !string.IsNullOrEmpty(diff)))
        {
            // Keeps one diff's last line from running into the next diff's header.
            if (combined.Length > 0 && combined[^1] != '\n')
            {
                combined.Append('\n');
            }

            combined.Append(patch);
        }

        response.Diff = combined.ToString();
    }

    private static string ReadOrEmpty(string root, string path)
    {
        try
        {
            var full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(full) ? File.ReadAllText(full) : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A null content hashes the same as an empty string.
    /// </summary>
    private static string Sha256Hex(string? content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty)));

    private static string Normalize(string? path) =>
        (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
}
