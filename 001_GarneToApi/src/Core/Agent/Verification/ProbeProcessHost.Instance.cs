namespace GarneTo.Api.Core.Agent.Verification;

public static partial class ProbeProcessHost
{
    /// <summary>
    /// Runs an app instance from the envelope AppInstanceLauncher writes: the command and its
    /// folders are checked again by AppInstanceHostCommand, and the child gets the instance's
    /// own home, data, port and provider variables.
    /// </summary>
    public static async Task<int> RunInstanceAsync(string encoded)
    {
        System.Diagnostics.ProcessStartInfo start;
        try
        {
            (start, var environment) = AppInstanceHostCommand.StartInfo(encoded);
            foreach (var (name, value) in environment) start.Environment[name] = value;
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException or InvalidDataException)
        {
            await Console.Error.WriteLineAsync("Invalid instance host input.");
            return InvalidInput;
        }
        return await RunChildAsync(start);
    }
}
