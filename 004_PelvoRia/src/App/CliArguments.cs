namespace PelvoRia.App;

public sealed class CliUsageException(string message) : Exception(message);

/// <summary>
/// The parsed command line: the command, its positional words and its --flags. A flag that takes
/// a value is read with Value; a switch with Has.
/// </summary>
public sealed record ParsedCliArguments(
    string Command,
    IReadOnlyList<string> Positionals,
    IReadOnlyDictionary<string, string?> Options)
{
    public bool Has(string name) => Options.ContainsKey(name);
    public string? Value(string name) => Options.TryGetValue(name, out var value) ? value : null;
}

public static class CliArguments
{
    private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        "run", "history", "show", "rollback", "doctor", "config", "rules", "version", "login", "terminal", "help", "banner"
    };

    private static readonly HashSet<string> ValueOptions = new(StringComparer.Ordinal)
    {
        "prompt-file", "cwd", "mode", "timeout", "approve", "model", "role-model", "reasoning", "provider",
        "conversation", "color", "limit", "target", "font", "worker-url", "worker-path"
    };

    private static readonly HashSet<string> Switches = new(StringComparer.Ordinal)
    {
        "help", "json", "yes", "no-rules", "diff", "verbose", "quiet", "no-color", "ascii"
    };

    /// <summary>
    /// The first word names the command when it is one; a first word with spaces in it is a
    /// quoted prompt, and no word at all means run. Any other single word is reported back as the
    /// command, so a mistyped command is caught rather than sent as a prompt. "-h" is --help.
    /// </summary>
    public static ParsedCliArguments Parse(IReadOnlyList<string> args)
    {
        var options = new Dictionary<string, string?>(StringComparer.Ordinal);
        var words = new List<string>();
        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            if (arg == "-h") arg = "--help";
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length == 2)
            {
                words.Add(arg);
                continue;
            }
            var name = arg[2..];
            string? inline = null;
            var equals = name.IndexOf('=');
            if (equals >= 0) (name, inline) = (name[..equals], name[(equals + 1)..]);
            if (Switches.Contains(name) && inline is null)
            {
                options[name] = null;
            }
            else if (ValueOptions.Contains(name))
            {
                var value = inline ?? (index + 1 < args.Count ? args[++index] : null);
                options[name] = value ?? throw new CliUsageException($"Option --{name} requires a value.");
            }
            else
            {
                throw new CliUsageException($"Unknown option: --{name}. Run garneto help for usage.");
            }
        }
        if (words.Count == 0) return new("run", [], options);
        var first = words[0];
        if (Commands.Contains(first)) return new(first.ToLowerInvariant(), words.Skip(1).ToArray(), options);
        if (first.Any(char.IsWhiteSpace)) return new("run", words, options);
        return new(first, words.Skip(1).ToArray(), options);
    }
}
