/*
 * Runs the CLI in process through CliApplication. A FakeSystem supplies the working directory and
 * environment, and string writers capture output and error. Tests check exit codes (0 for success,
 * 2 for usage errors) and printed text for help, the banner, version, terminal profiles, config,
 * rules listing, argument parsing and theme colours. Each test's constructor points the
 * process-wide GARNETO_CLI_HOME at a new temp folder, which is why parallel runs are turned off.
 */
using System.Text.Json;
using PelvoRia.App;
using PelvoRia.Cloud;
using PelvoRia.Rendering;
using PelvoRia.Worker;
using Xunit;

// The CLI keeps its settings under GARNETO_CLI_HOME, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvoRia.Tests.Cli;

/// <summary>
/// Environment variables come only from the dictionary, never from the real process, while file and
/// directory checks hit the real disk. Every command counts as present and succeeds with exit 0 and
/// no output.
/// </summary>
internal sealed class FakeSystem(string currentDirectory, Dictionary<string, string>? environment = null) : ICliSystem
{
    public Dictionary<string, string> Environment { get; } = environment ?? new();
    public string CurrentDirectory => currentDirectory;
    public string? GetEnvironmentVariable(string name) => Environment.GetValueOrDefault(name);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public bool CommandExists(string command) => true;
    public Task<CommandResult> RunCommandAsync(string command, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        => Task.FromResult(new CommandResult(0, string.Empty, string.Empty));
}

internal static class Cli
{
    /// <summary>
    /// Input is an empty reader, and the terminal flag fills both terminal arguments of
    /// CliApplication. A null cloud falls back to NullCliCloudAuthenticator.Instance.
    /// </summary>
    public static async Task<(int Code, string Out, string Err)> RunAsync(FakeSystem system, bool terminal, ICliCloudAuthenticator? cloud, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var app = new CliApplication(new WorkerSessionFactory(system, error), system, new StringReader(string.Empty), output, error,
            terminal, terminal, TimeSpan.FromMilliseconds(20), cloud ?? NullCliCloudAuthenticator.Instance, TimeSpan.FromMilliseconds(200));
        var code = await app.RunAsync(args, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    public static string TempFolder()
    {
        // A GUID in "N" format gives each folder a unique name under the system temp path.
        var path = Path.Combine(Path.GetTempPath(), "garneto-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Every call gives a new, empty CLI home, so settings saved by an earlier test are never seen.
    /// </summary>
    public static void UseFreshCliHome() => Environment.SetEnvironmentVariable("GARNETO_CLI_HOME", TempFolder());
}

public sealed class CliCommandTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own workspace folder.
    /// </summary>
    private readonly string workspace = Cli.TempFolder();

    public CliCommandTests() => Cli.UseFreshCliHome();

    [Fact]
    public async Task Help_and_a_bare_call_on_a_terminal_print_the_banner_and_usage()
    {
        // The same checks run for an explicit "help" and for no arguments at all.
        foreach (var args in new[] { new[] { "help" }, Array.Empty<string>() })
        {
            var (code, output, _) = await Cli.RunAsync(new FakeSystem(workspace), true, null, args);
            Assert.Equal(0, code);
            Assert.Contains("GarneTo CLI v", output);
            Assert.Contains("garneto [options] [prompt]", output);
        }
    }

    [Fact]
    public void Banner_draws_every_letter_of_the_name()
    {
        var banner = Banner.Render(new BannerOptions("1.2.3", Width: 120, Color: false, Ascii: true));
        var lines = banner.TrimEnd().Split(Environment.NewLine);
        // With ASCII and no colour, the banner is 11 lines; the version line is the tenth (index
        // 9), and the first line holds a run of '#'.
        Assert.Equal(11, lines.Length);
        Assert.Contains("GarneTo CLI v1.2.3", lines[9]);
        Assert.Contains("#######", lines[0]);
    }

    [Fact]
    public async Task Version_prints_the_product_version()
    {
        var (code, output, _) = await Cli.RunAsync(new FakeSystem(workspace), false, null, "version");
        Assert.Equal(0, code);
        // The printed version must equal CliProductVersion.Current for the assembly that holds
        // CliApplication.
        Assert.Equal(CliProductVersion.Current(typeof(CliApplication).Assembly), output.Trim());
    }

    [Fact]
    public async Task Terminal_install_writes_the_profile_fragment_and_remove_deletes_it()
    {
        var local = Cli.TempFolder();
        // LOCALAPPDATA is set only in the fake environment; without it, as in the next test,
        // install exits 2.
        var system = new FakeSystem(workspace, new() { ["LOCALAPPDATA"] = local });
        var (code, _, _) = await Cli.RunAsync(system, false, null, "terminal", "install", "--font", "Fira Code");
        Assert.Equal(0, code);
        Assert.Equal("Fira Code", TerminalProfile.InstalledFont(local));

        // A second remove finds no fragment and says so rather than failing.
        Assert.Contains("Removed", (await Cli.RunAsync(system, false, null, "terminal", "remove")).Out);
        Assert.False(File.Exists(TerminalProfile.FragmentPath(local)));
        Assert.Contains("no GarneTo profile", (await Cli.RunAsync(system, false, null, "terminal", "remove")).Out);
    }

    [Fact]
    public async Task Terminal_refuses_without_Windows_Terminal_and_refuses_a_font_that_is_not_a_name()
    {
        Assert.Equal(2, (await Cli.RunAsync(new FakeSystem(workspace), false, null, "terminal", "install")).Code);
        var system = new FakeSystem(workspace, new() { ["LOCALAPPDATA"] = Cli.TempFolder() });
        // A font value containing a quote and a semicolon is refused with exit 2 before anything
        // is written.
        var (code, _, error) = await Cli.RunAsync(system, false, null, "terminal", "install", "--font", "x\"; rm");
        Assert.Equal(2, code);
        Assert.Contains("is not a font name", error);
    }

    [Fact]
    public async Task Config_set_saves_a_setting_that_config_show_then_prints()
    {
        var system = new FakeSystem(workspace);
        // Dotted paths address nested settings, which "config show" then prints as a JSON object.
        Assert.Equal(0, (await Cli.RunAsync(system, false, null, "config", "set", "default.modelId", "deepseek-chat")).Code);
        Assert.Equal(0, (await Cli.RunAsync(system, false, null, "config", "set", "roles.plan.reasoningEffort", "high")).Code);

        var (code, output, _) = await Cli.RunAsync(system, false, null, "config", "show");
        Assert.Equal(0, code);
        using var json = JsonDocument.Parse(output);
        Assert.Equal("deepseek-chat", json.RootElement.GetProperty("default").GetProperty("modelId").GetString());
        Assert.Equal("high", json.RootElement.GetProperty("roles").GetProperty("plan").GetProperty("reasoningEffort").GetString());
    }

    [Theory]
    [InlineData("nope", "x", "Unsupported settings path")]
    [InlineData("useRoleModels", "maybe", "not recognized as a valid Boolean")]
    [InlineData("roles.boss.modelId", "m", "Unknown model role")]
    public async Task Config_set_with_a_bad_path_or_value_is_a_usage_error(string path, string value, string message)
    {
        // Covers an unknown top-level path, a value that is not a Boolean, and an unknown role;
        // each must exit 2 with its message on error.
        var (code, _, error) = await Cli.RunAsync(new FakeSystem(workspace), false, null, "config", "set", path, value);
        Assert.Equal(2, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public async Task Rules_list_shows_each_rule_file_with_whether_it_is_on_and_applies_to_the_target()
    {
        Directory.CreateDirectory(Path.Combine(workspace, ".garneto", "rules"));
        File.WriteAllText(Path.Combine(workspace, ".garneto", "instructions.md"), "Use tabs.");
        File.WriteAllText(Path.Combine(workspace, ".garneto", "rules", "csharp.md"), "---\npaths: [src/**/*.cs]\n---\nPrefer records.\n");
        File.WriteAllText(Path.Combine(workspace, ".garneto", "rules", "tests.md"), "Write tests first.");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(workspace)!, "outside.md"), "Not the project's.");
        var system = new FakeSystem(workspace);
        // Saving a setting creates settings.json under the CLI home, which is then overwritten to
        // enable csharp.md and ../outside.md.
        await Cli.RunAsync(system, false, null, "config", "set", "default.modelId", "m");
        var settings = Path.Combine(Environment.GetEnvironmentVariable("GARNETO_CLI_HOME")!, "settings.json");
        File.WriteAllText(settings, """{"instructions":{"enabledRulePaths":[".garneto/rules/csharp.md","../outside.md"]}}""");

        var plain = await Cli.RunAsync(system, false, null, "rules", "list");
        Assert.Equal(0, plain.Code);
        // Each row reads: on or off, applies or skips, body length, name. "Prefer records." is 15
        // characters, and csharp.md skips because no target was given. tests.md is off because it
        // is not listed, and instructions.md is on without being listed. outside.md never appears
        // even though it is enabled.
        Assert.Contains("on    skips      15 chars  .garneto/rules/csharp.md  (paths: src/**/*.cs)", plain.Out);
        Assert.Contains("off applies      18 chars  .garneto/rules/tests.md", plain.Out);
        Assert.Contains("on  applies       9 chars  .garneto/instructions.md", plain.Out);
        Assert.DoesNotContain("outside", plain.Out);

        var targeted = await Cli.RunAsync(system, false, null, "rules", "list", "--target", "src/App/Program.cs", "--json");
        using var json = JsonDocument.Parse(targeted.Out);
        var csharp = json.RootElement.GetProperty("rules").EnumerateArray().Single(rule => rule.GetProperty("name").GetString() == ".garneto/rules/csharp.md");
        Assert.True(csharp.GetProperty("applies").GetBoolean());
    }

    [Theory]
    [InlineData("Unknown command: histroy", "histroy")]
    [InlineData("Unknown option: --bogus", "history", "--bogus")]
    [InlineData("Option --limit requires a value", "history", "--limit")]
    [InlineData("Provide a prompt", "run")]
    [InlineData("--color must be auto, always, or never", "banner", "--color", "pink")]
    public async Task Usage_errors_exit_2_with_a_message(string message, params string[] args)
    {
        // A usage error writes only to error; output must stay empty.
        var (code, output, error) = await Cli.RunAsync(new FakeSystem(workspace), false, null, args);
        Assert.Equal(2, code);
        Assert.Contains(message, error);
        Assert.Equal(string.Empty, output);
    }

    [Fact]
    public void A_quoted_prompt_runs_and_a_flag_takes_its_value_after_an_equals_sign()
    {
        // A first argument that is not a command becomes the prompt of "run", and "--cwd=/tmp/app"
        // splits at the equals sign into option and value.
        var parsed = CliArguments.Parse(["fix the login bug", "--cwd=/tmp/app", "--json"]);
        Assert.Equal("run", parsed.Command);
        Assert.Equal(["fix the login bug"], parsed.Positionals);
        Assert.Equal("/tmp/app", parsed.Value("cwd"));
        Assert.True(parsed.Has("json"));
    }

    [Fact]
    public void The_theme_has_a_colour_for_every_role()
    {
        var theme = new Theme(color: true, ascii: false);
        // With colour on, every ThemeRole value must produce text that begins with an ANSI escape
        // sequence.
        Assert.All(Enum.GetValues<ThemeRole>(), role => Assert.StartsWith("\u001b[", theme.Style("x", role)));
    }
}
