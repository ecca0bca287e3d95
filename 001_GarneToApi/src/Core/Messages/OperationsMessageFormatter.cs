using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Core.Messages;

/// <summary>Normalizes a user message for the workspace: one line-ending style, trimmed, and the files it is addressed to named.</summary>
public static class OperationsMessageFormatter
{
    public static string Normalize(string message, MessageAddress address)
    {
        var text = (message ?? string.Empty).Replace("\r\n", "\n").Trim();
        return address.Files.Count == 0
            ? text
            : text + "\n\nFiles: " + string.Join(", ", address.Files);
    }
}
