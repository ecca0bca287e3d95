namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>How a command line is shown to a reader.</summary>
public static class CommandDisplay
{
    /// <summary>
    /// The command as shown, never run: secrets redacted and whitespace runs collapsed to single
    /// spaces, the form DependencyCommand.Display takes.
    /// </summary>
    public static string ReadOnly(string command) =>
        string.Join(' ', (GarneTo.Contracts.Security.SecretRedactor.Redact(command, int.MaxValue) ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
