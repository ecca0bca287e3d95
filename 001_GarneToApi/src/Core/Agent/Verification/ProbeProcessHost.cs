using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// The worker's own process started as a host (<c>--internal-probe-host</c>,
/// <c>--internal-instance-host</c>): it decodes the single Base64 JSON argument the verification
/// code wrote, checks it again, runs the named program in the current or given directory with this
/// process's console, and returns the program's exit code. A bad argument returns 2 without
/// starting anything.
/// </summary>
public static partial class ProbeProcessHost
{
    private const int InvalidInput = 2;

    /// <summary>
    /// Runs the server of an endpoint proof: the argument is <c>[runtime, arguments]</c>, where the
    /// arguments are JSON-quoted strings separated by spaces, as EndpointProofRunner writes them.
    /// </summary>
    public static async Task<int> RunAsync(string encoded)
    {
        ProcessStartInfo start;
        try
        {
            var handoff = JsonSerializer.Deserialize<string[]>(Convert.FromBase64String(encoded));
            if (handoff is not { Length: 2 } || handoff[0] is not ("node" or "python" or "dotnet"))
                throw new InvalidDataException();
            start = new ProcessStartInfo(handoff[0]) { UseShellExecute = false };
            foreach (var argument in QuotedArguments(handoff[1])) start.ArgumentList.Add(argument);
            if (start.ArgumentList.Count is < 1 or > 32) throw new InvalidDataException();
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidDataException)
        {
            await Console.Error.WriteLineAsync("Invalid probe host input.");
            return InvalidInput;
        }
        return await RunChildAsync(start);
    }

    private static List<string> QuotedArguments(string quoted)
    {
        var arguments = new List<string>();
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(quoted), new JsonReaderOptions { AllowMultipleValues = true });
        while (reader.Read())
        {
            if (reader.TokenType != JsonTokenType.String) throw new InvalidDataException();
            var argument = reader.GetString()!;
            if (argument.Length > 4096 || argument.Contains('\0')) throw new InvalidDataException();
            arguments.Add(argument);
        }
        return arguments;
    }

    /// <summary>
    /// The child inherits this process's standard streams, so its output reaches whoever watches
    /// the host, and input sent to the host reaches it.
    /// </summary>
    private static async Task<int> RunChildAsync(ProcessStartInfo start)
    {
        using var child = Process.Start(start);
        if (child is null) return 1;
        await child.WaitForExitAsync();
        return child.ExitCode;
    }
}
