using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Runs each probe command through the worker's own probe host (<c>--internal-probe-host</c>), which
/// checks the runtime again and runs it with the check's directory and environment; the command
/// travels as one Base64 JSON argument, as EndpointProofRunner hands it over.
/// </summary>
public sealed class ProbeHostCommandRunner(IBuildCommandRunner inner) : IBuildCommandRunner
{
    public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var quoted = string.Join(" ", Tokens(check.Arguments).Select(argument => JsonSerializer.Serialize(argument)));
        var envelope = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new[] { check.FileName, quoted }));
        var host = "\"" + typeof(ProbeProcessHost).Assembly.Location + "\" --internal-probe-host " + envelope;
        return inner.RunAsync(check with { FileName = "dotnet", Arguments = host }, workspaceRoot, cancellationToken);
    }

    /// <summary>Splits an argument string on spaces outside double quotes; the quotes are dropped.</summary>
    private static List<string> Tokens(string arguments)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var character in arguments)
        {
            if (character == '"') quoted = !quoted;
            else if (character == ' ' && !quoted)
            {
                if (current.Length > 0) tokens.Add(current.ToString());
                current.Clear();
            }
            else current.Append(character);
        }
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }
}
