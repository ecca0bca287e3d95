using System.Security.Cryptography;
using System.Text;

namespace GarneTo.Api.Core.Agent.Tools.Harness;

/// <summary>
/// The scratch folder a task's probes and scratch worktrees live in, outside the user's workspace:
/// one per workspace and task under the system temp folder, removed when the task ends.
/// </summary>
public sealed class HarnessWorkspace
{
    public static string DirectoryFor(string workspaceRoot, string taskId)
    {
        var workspaceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(workspaceRoot))))[..16];
        var taskKey = string.Concat((taskId ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Take(48));
        return Path.Combine(Path.GetTempPath(), "garneto-harness", workspaceKey, taskKey.Length == 0 ? "task" : taskKey);
    }

    /// <summary>Removes the task's folder; one that cannot be removed now is left for the next run.</summary>
    public void Cleanup(string workspaceRoot, string taskId)
    {
        try
        {
            var directory = DirectoryFor(workspaceRoot, taskId);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
