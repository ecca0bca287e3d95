using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// Shared implementation for the shell and powershell command tools.
///
/// Commands matching a high-risk pattern are refused, and secrets in the captured output
/// are redacted.
/// </summary>
public abstract class CommandToolBase : IAgentTool
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly Regex SecretPattern = new("(?i)(api[_-]?key|token|secret|password)\\s*[=:]\\s*[^\\s\\r\\n]+", RegexOptions.Compiled);

    private static readonly string[] HighRiskPatterns =
    [
        "rm -rf",
        "del /s",
        "git reset --hard",
        "git clean -fd",
        "npm publish",
        "dotnet ef database update",
        "docker system prune",
        "Remove-Item -Recurse",
        "Remove-Item -Force"
    ];

    public abstract string ToolName { get; }
    protected abstract string FileName { get; }

    public virtual ToolRiskLevel RiskLevel => ToolRiskLevel.Medium;

    protected abstract void AddArguments(ProcessStartInfo startInfo, string command);

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var command = GetString(request.Input, "command");
            var timeoutSeconds = GetInt(request.Input, "timeoutSeconds", 120);
            var workingDirectory = ResolveWorkingDirectory(request);
            var risk = ClassifyRisk(command);

            if (risk >= ToolRiskLevel.High)
            {
                return Failed(request, $"Command is high-risk and requires explicit approval: {command}");
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 600)));

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = FileName,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = ProcessTextEncoding.Instance,
                StandardErrorEncoding = ProcessTextEncoding.Instance,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            AddArguments(process.StartInfo, command);

            var stopwatch = Stopwatch.StartNew();
            process.Start();

            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception)
                {
                    // The process may already have exited.
                }

                throw;
            }
            stopwatch.Stop();

            var stdout = Redact(await stdoutTask);
            var stderr = Redact(await stderrTask);
            var succeeded = process.ExitCode == 0;
            var result = new AgentToolResult
            {
                RequestId = request.RequestId,
                ToolName = request.ToolName,
                Succeeded = succeeded,
                ExitCode = process.ExitCode,
                Observation = succeeded
                    ? "Command completed successfully."
                    : "Command exited with a non-zero exit code.",
                ErrorMessage = succeeded ? null : stderr,
                Output = JsonSerializer.SerializeToElement(new
                {
                    command,
                    workingDirectory,
                    stdout,
                    stderr,
                    exitCode = process.ExitCode,
                    riskLevel = risk.ToString(),
                    durationMs = stopwatch.ElapsedMilliseconds
                }, JsonOptions),
                Duration = stopwatch.Elapsed
            };
            return result;
        }
        catch (OperationCanceledException)
        {
            return Failed(request, "Command timed out or was cancelled.");
        }
        catch (Exception ex)
        {
            return Failed(request, ex.Message);
        }
    }

    public static ToolRiskLevel ClassifyRisk(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return ToolRiskLevel.Low;
        }

        foreach (var pattern in HighRiskPatterns)
        {
            if (command.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return ToolRiskLevel.High;
            }
        }

        return ToolRiskLevel.Medium;
    }

    protected internal static string Redact(string value) => string.IsNullOrEmpty(value) ? string.Empty : SecretPattern.Replace(value, "$1=[REDACTED]");

    private static string ResolveWorkingDirectory(AgentToolRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            throw new InvalidOperationException("WorkingDirectory is required for command tools.");
        }

        var workingDirectory = Path.GetFullPath(request.WorkingDirectory);
        if (!Directory.Exists(workingDirectory))
        {
            throw new DirectoryNotFoundException("Working directory was not found: " + workingDirectory);
        }

        return workingDirectory;
    }

    private static string GetString(JsonElement input, string propertyName)
    {
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            return property.GetString() ?? string.Empty;
        }

        throw new InvalidOperationException($"Input property '{propertyName}' is required.");
    }

    private static int GetInt(JsonElement input, string propertyName, int defaultValue)
    {
        if (input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out var value))
        {
            return value;
        }

        return defaultValue;
    }

    private static AgentToolResult Failed(AgentToolRequest request, string reason)
    {
        return new AgentToolResult
        {
            RequestId = request.RequestId,
            ToolName = request.ToolName,
            Succeeded = false,
            Observation = reason,
            ErrorMessage = reason
        };
    }
}
