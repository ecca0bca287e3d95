/*
 * Parses the command line, runs the chosen command and turns every outcome into a process exit
 * code. RunAsync parses the arguments, handles help and the banner, then dispatches to one private
 * handler per command. Most handlers open a worker session through the injected factory and
 * dispose it when they return, while config show/set/edit, rules, terminal and version work only
 * on local files or the environment. Every handler reads and writes through the injected readers,
 * writers and ICliSystem, together with the two terminal flags fixed at construction. Exceptions
 * escape the handlers and are mapped centrally to 2 for usage or startup problems, 1 for runtime
 * failures and 130 for cancellation.
 */
using System.Globalization;
using System.Text.Json;
using GarneTo.Contracts.Worker;
using PelvoRia.Cloud;
using PelvoRia.Interaction;
using PelvoRia.Rendering;
using PelvoRia.Worker;

namespace PelvoRia.App;

/// <summary>
/// Nearly all I/O goes through the injected streams and ICliSystem. The exceptions are SafeWidth,
/// which reads Console.WindowWidth, and TerminalAsync, which reads Environment.ProcessPath.
/// </summary>
public sealed class CliApplication
{
    /// <summary>
    /// Web defaults give camelCase property names when writing. Every JSON line this class prints
    /// (history, show, rollback, approvals, rules, errors) uses this one instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IWorkerSessionFactory sessions;
    private readonly ICliSystem system;
    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly TextWriter error;
    /// <summary>
    /// Decides whether approvals can be prompted interactively and whether a missing prompt may be
    /// read from stdin.
    /// </summary>
    private readonly bool inputIsTerminal;
    /// <summary>
    /// Decides whether the spinner runs, whether the real console width is used and whether
    /// terminal links are offered.
    /// </summary>
    private readonly bool outputIsTerminal;
    /// <summary>
    /// Not used here directly; it is handed unchanged to TaskRunExecutor.
    /// </summary>
    private readonly TimeSpan pollInterval;
    private readonly ICliCloudAuthenticator cloud;
    /// <summary>
    /// Optional; passed through to TaskRunExecutor as is, and null when the caller omits it.
    /// </summary>
    private readonly TimeSpan? statusWait;

    public CliApplication(
        IWorkerSessionFactory sessions,
        ICliSystem system,
        TextReader input,
        TextWriter output,
        TextWriter error,
        bool inputIsTerminal,
        bool outputIsTerminal,
        TimeSpan pollInterval,
        ICliCloudAuthenticator cloud,
        TimeSpan? statusWait = null)
    {
        this.sessions = sessions;
        this.system = system;
        this.input = input;
        this.output = output;
        this.error = error;
        this.inputIsTerminal = inputIsTerminal;
        this.outputIsTerminal = outputIsTerminal;
        this.pollInterval = pollInterval;
        this.cloud = cloud;
        this.statusWait = statusWait;
    }

    /// <summary>
    /// Parsing sits outside the main try because the catch blocks below read the parsed --json flag
    /// to choose the error format. The exit codes are 0 for success, 2 for usage, configuration or
    /// worker start problems, 1 for request, availability, authentication or unexpected failures,
    /// and 130 for cancellation.
    /// </summary>
    public async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        ParsedCliArguments parsed;
        try
        {
            parsed = CliArguments.Parse(args);
        }
        catch (CliUsageException exception)
        {
            // A parse failure is always reported as plain text, because --json cannot be known
            // yet.
            await error.WriteLineAsync(exception.Message);
            return 2;
        }
        try
        {
            // The help command and the --help flag behave the same, so `garneto show --help`
            // prints the usage instead of running show.
            if (parsed.Command == "help" || parsed.Has("help"))
            {
                await PrintBannerAsync(parsed);
                await PrintUsageAsync();
                return 0;
            }

            if (parsed.Command == "banner")
            {
                await PrintBannerAsync(parsed);
                return 0;
            }

            if (parsed.Command == "run" && parsed.Positionals.Count == 0
                && !parsed.Has("prompt-file"))
            {
                // A bare `garneto` on a live terminal shows the
                // banner; a bare *piped* invocation keeps the old
                // behaviour of reading the prompt from stdin. An
                // explicit `garneto run` with no prompt is a usage
                // error, the same as before.
                bool explicitRun = args.Count > 0
                    && args[0].Equals("run", StringComparison.OrdinalIgnoreCase);
                // An explicit `run` skips the banner, and so does non-terminal stdin or
                // Banner.Enabled returning false. In those cases control falls through to
                // RunTaskAsync, where ResolvePrompt either reads piped stdin or throws a usage
                // error.
                if (!explicitRun && inputIsTerminal
                    && Banner.Enabled(BannerOptionsFor(parsed)))
                {
                    await PrintBannerAsync(parsed);
                    await PrintUsageAsync();
                    return 0;
                }
            }

            // An unrecognised command throws a usage exception, which the first catch below turns
            // into exit code 2.
            return parsed.Command switch
            {
                "run" => await RunTaskAsync(parsed, cancellationToken),
                "history" => await HistoryAsync(parsed, cancellationToken),
                "show" => await ShowAsync(parsed, cancellationToken),
                "rollback" => await RollbackAsync(parsed, cancellationToken),
                "doctor" => await DoctorAsync(parsed, cancellationToken),
                "config" => await ConfigAsync(parsed, cancellationToken),
                "rules" => await RulesAsync(parsed, cancellationToken),
                "version" => await VersionAsync(),
                "login" => await LoginAsync(parsed, cancellationToken),
                "terminal" => await TerminalAsync(parsed),
                _ => throw new CliUsageException("Unknown command: " + parsed.Command)
            };
        }
        catch (CliUsageException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            return 2;
        }
        catch (WorkerConfigurationException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            return 2;
        }
        catch (WorkerStartException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            // The worker's log tail goes to stderr as raw lines, even in --json mode, after the
            // formatted error.
            foreach (string line in exception.LogTail)
            {
                await error.WriteLineAsync(line);
            }
            return 2;
        }
        catch (WorkerRequestException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            return 1;
        }
        catch (WorkerUnavailableException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            return 1;
        }
        catch (CloudAuthenticationException exception)
        {
            await WriteErrorAsync(parsed.Has("json"), exception.Message);
            return 1;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return 130;
        }
        catch (Exception exception)
        {
            // Never crash with a bare trace: say something true about the state,
            // keep the scary detail behind --verbose.
            string friendly = exception is OperationCanceledException
                ? new WorkerUnavailableException("it stopped answering").Message
                : $"The GarneTo CLI stopped on an unexpected error: {exception.Message.TrimEnd('.')}. Your task may still be running in the local worker - run `garneto history` to see how it ended, and run again with --verbose for the details.";
            await WriteErrorAsync(parsed.Has("json"), friendly);
            // The full exception, with its stack trace, is written only under --verbose.
            if (parsed.Has("verbose"))
            {
                await error.WriteLineAsync(exception.ToString());
            }
            return 1;
        }
    }

    /// <summary>
    /// The prompt, workspace, mode, timeout and approval flags are validated before any worker
    /// connection, so bad input fails with exit 2 without starting a worker. After connecting, the
    /// method loads model settings, resolves a provider, checks that some credential exists and
    /// hands everything to TaskRunExecutor.
    /// </summary>
    private async Task<int> RunTaskAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        string prompt = ResolvePrompt(parsed);
        // --cwd wins over the system's current directory, and the result is made absolute before
        // the existence check.
        string workspace = Path.GetFullPath(parsed.Value("cwd") ?? system.CurrentDirectory);
        if (!system.DirectoryExists(workspace))
        {
            throw new CliUsageException("Workspace does not exist: " + workspace);
        }
        // Mode is matched case-insensitively and defaults to dev, so `--mode SIMPLE` is accepted
        // as simple.
        string mode = parsed.Value("mode")?.ToLowerInvariant() ?? "dev";
        if (mode is not ("simple" or "dev"))
        {
            throw new CliUsageException("--mode must be simple or dev.");
        }
        var timeout = ParseTimeout(parsed.Value("timeout"));
        bool json = parsed.Has("json");
        // Approval prompts need a terminal on stdin, and --json turns them off even on a terminal.
        bool interactive = inputIsTerminal && !json;
        var approval = ParseApproval(parsed);
        ApprovalPolicy policy = new(approval, interactive);
        // An explicit approval control is a claim the caller believes a
        // prompt can appear.
        bool approvalSurfaceExpected = interactive
            || approval != AutoApproval.None;
        RenderOptions options = RenderOptionsFor(parsed, json);
        // One color decision for everything the terminal shows, and
        // one never-empty line for a working state - owned by the
        // console surface itself, so a task's output can never race
        // the live line and wipe it.
        var theme = new Theme(ColorPolicy.ShouldUseColor(options.NoColor,
            options.NoColorEnvironment, options.ForceColorEnvironment,
            options.ColorAlways, options.OutputIsTerminal, json), options.Ascii);
        // The spinner animates only on a terminal and never in --json mode, so machine-readable
        // output carries no control sequences.
        var spinner = new Spinner(output, outputIsTerminal && !json, theme);
        // In text mode both streams are wrapped with the same theme and spinner, so stdout and
        // stderr share one live line. In --json mode the raw writers are used.
        TextWriter renderedOutput = json ? output : new ConsoleSurface(output, theme, spinner);
        TextWriter renderedError = json ? error : new ConsoleSurface(error, theme, spinner);
        IRunRenderer renderer = json
            ? new JsonRenderer(renderedOutput, renderedError)
            : new TextRenderer(renderedOutput, renderedError, options);
        if (parsed.Has("yes") && !json)
        {
            await renderedOutput.WriteLineAsync("approvals: all (auto)");
        }
        // The session is disposed when the method returns, whether the run succeeds or throws.
        await using IWorkerSession session = await ConnectAsync(parsed, cancellationToken);
        WorkerModelSettings settings = await new Configuration.ModelSettingsStore().LoadAsync(cancellationToken);
        try
        {
            // Overrides from --model, --role-model, --reasoning and --no-rules are applied to the
            // stored settings. An invalid value surfaces as ArgumentException and becomes a usage
            // error.
            settings = Configuration.CliModelSettings.ApplyRunOverrides(
                settings, parsed.Value("model"), parsed.Value("role-model"),
                parsed.Value("reasoning"), parsed.Has("no-rules"));
        }
        catch (ArgumentException exception)
        {
            throw new CliUsageException(exception.Message);
        }
        string? model = parsed.Value("model");
        string? provider = parsed.Value("provider") ?? settings.Default?.ConnectionId;
        // A --model containing '/' is treated as a connection/model pair, so the model id comes
        // from the settings the overrides produced. Example: `--model gpt-x` gives "gpt-x", while
        // `--model conn/gpt-x` gives settings.Default?.ModelId. Without --model the default model
        // id is used.
        string? selectedModel = model?.Contains('/') == true
            ? settings.Default?.ModelId
            : model ?? settings.Default?.ModelId;
        WorkerSessionStatusResponse status = await session.Client.GetSessionStatusAsync(cancellationToken);
        // A provider counts as shared only when the worker's status lists it. Either a shared
        // provider or a key in the environment makes the run use its own key.
        string? sharedProvider = ResolveSharedProvider(provider, status);
        bool useOwnKey = ProviderEnvironment.HasAnyKey(system) || sharedProvider != null;
        provider ??= sharedProvider;
        // Because of the short-circuit, the cloud authenticator is consulted only when the worker
        // reports no available session.
        bool cloudSession = status.Available
            || await cloud.EnsureWorkerSessionAsync(session.Client, cancellationToken);
        // With neither a key nor a cloud session the run cannot start, and this is reported as a
        // usage error (exit 2).
        if (!useOwnKey && !cloudSession)
        {
            throw new CliUsageException(
                "No provider key or cloud session is available. Run garneto login or configure a supported provider key.");
        }
        // In --json mode the approval prompter and coordinator write to stderr, so stdout carries
        // only renderer JSON. The prompt width is the terminal width capped at 140. The `with` at
        // the end replaces Model with selectedModel after the positional arguments are applied.
        return await new TaskRunExecutor(
            session.Client, renderer,
            new ApprovalCoordinator(
                session.Client,
                new ApprovalPrompter(input, json ? error : renderedOutput, 20, Math.Min(SafeWidth(), 140)),
                policy, json ? error : renderedOutput, parsed.Has("verbose")),
            pollInterval, renderedOutput, system, spinner, statusWait).ExecuteAsync(
            new CliTaskRunOptions(
                workspace,
                prompt,
                mode,
                parsed.Value("conversation"),
                provider,
                parsed.Value("model"),
                useOwnKey,
                timeout,
                approvalSurfaceExpected,
                ShowDiff: parsed.Has("diff"),
                OutputIsTerminal: outputIsTerminal,
                settings) with { Model = selectedModel },
            cancellationToken);
    }

    /// <summary>
    /// An explicitly requested provider is returned trimmed only if the worker lists it, matched
    /// case-insensitively, and otherwise null with no fallback. Without a request the worker's
    /// active provider is used when listed, then the first listed provider, then null. Example:
    /// requested "OpenAI" against ["openai"] gives "OpenAI", while no request with ActiveProviderId
    /// "x" not listed and providers ["a","b"] gives "a".
    /// </summary>
    private static string? ResolveSharedProvider(string? requestedProvider, WorkerSessionStatusResponse status)
    {
        IReadOnlyList<string> providers = status.ProviderIds ?? Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(requestedProvider))
        {
            return providers.Contains(requestedProvider, StringComparer.OrdinalIgnoreCase)
                ? requestedProvider.Trim()
                : null;
        }
        if (!string.IsNullOrWhiteSpace(status.ActiveProviderId)
            && providers.Contains(status.ActiveProviderId, StringComparer.OrdinalIgnoreCase))
        {
            return status.ActiveProviderId.Trim();
        }
        return providers.FirstOrDefault();
    }

    private async Task<int> LoginAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        await using var session = await ConnectAsync(parsed, cancellationToken);
        // The exit code follows the authenticator's result: 0 when connected, 1 otherwise.
        bool connected = await cloud.LoginAsync(session.Client, output, cancellationToken);
        return connected ? 0 : 1;
    }

    private async Task<int> HistoryAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        await using var session = await ConnectAsync(parsed, cancellationToken);
        // The workspace is opened on the session before runs are listed, and it resolves --cwd the
        // same way RunTaskAsync does.
        await session.Client.OpenWorkspaceAsync(
            Path.GetFullPath(parsed.Value("cwd") ?? system.CurrentDirectory), cancellationToken);
        // --limit defaults to 20 and must be positive. Take keeps the order the worker returned.
        var runs = (await session.Client.ListRunsAsync(cancellationToken)).Runs
            .Take(ParsePositiveInt(parsed.Value("limit"), 20))
            .ToArray();
        if (parsed.Has("json"))
        {
            await output.WriteLineAsync(JsonSerializer.Serialize(new { runs }, Json));
        }
        else
        {
            foreach (var run in runs)
            {
                // Each line holds the run id, the status padded to 12 characters, the start time
                // in universal sortable form, and then the objective, falling back to the status
                // message or an empty string.
                await output.WriteLineAsync(
                    $"{run.RunId}  {run.Status,-12}  {run.StartedAtUtc:u}  {run.Objective ?? run.StatusMessage ?? string.Empty}");
            }
        }
        return 0;
    }

    /// <summary>
    /// Stored events of a past run are replayed through the same text renderer as a live run. In
    /// text mode the method returns 0 even when the run failed, because the 0 or 1 computed for
    /// RunCompletion only affects the rendered footer.
    /// </summary>
    private async Task<int> ShowAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        string id = SinglePositional(parsed, "show requires a run id.");
        await using var session = await ConnectAsync(parsed, cancellationToken);
        string workspace = Path.GetFullPath(parsed.Value("cwd") ?? system.CurrentDirectory);
        await session.Client.OpenWorkspaceAsync(workspace, cancellationToken);
        var details = await session.Client.GetRunDetailsAsync(id, cancellationToken);
        if (parsed.Has("json"))
        {
            await output.WriteLineAsync(JsonSerializer.Serialize(details, Json));
        }
        else
        {
            var renderer = new TextRenderer(output, error, RenderOptionsFor(parsed, false));
            renderer.RenderStart(new RunDescriptor(id, workspace, "history", null, null, VersionString()));
            // The footer counts the model calls and tokens the run's events carry, as the live run's does.
            var usage = new TaskRunExecutor.UsageAccumulator();
            foreach (var evt in details.Events)
            {
                usage.Observe(evt.Payload);
                renderer.RenderEvent(evt);
            }
            renderer.RenderEnd(new RunCompletion(
                details.Run.Status,
                details.Run.Status == "completed" ? 0 : 1,
                details.FinalMessage ?? details.Run.StatusMessage ?? string.Empty,
                (details.Run.CompletedAtUtc ?? DateTimeOffset.UtcNow) - details.Run.StartedAtUtc,
                usage.Summary,
                [],
                details.Run.TaskId));
        }
        return 0;
    }

    private async Task<int> RollbackAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        string id = SinglePositional(parsed, "rollback requires a task id.");
        await using var session = await ConnectAsync(parsed, cancellationToken);
        // A refusal is not an exception: the worker's Accepted flag drives both the message and
        // the exit code, 1 when refused.
        var response = await session.Client.RollbackAsync(id, false, cancellationToken);
        if (parsed.Has("json"))
        {
            await output.WriteLineAsync(JsonSerializer.Serialize(response, Json));
        }
        else
        {
            await output.WriteLineAsync(response.Accepted ? $"Rolled back {id}." : $"Rollback was not accepted for {id}.");
        }
        return response.Accepted ? 0 : 1;
    }

    private async Task<int> ConfigAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        // A second positional of "approvals" routes to the worker-backed approval settings before
        // the local operations are matched. Example: `config set approvals` goes to
        // ApprovalConfigAsync, while `config set a.b c` goes to the "set" case below.
        if (parsed.Positionals.Count >= 2
            && parsed.Positionals[1].Equals("approvals", StringComparison.OrdinalIgnoreCase))
        {
            return await ApprovalConfigAsync(parsed, cancellationToken);
        }
        if (parsed.Positionals.Count == 0)
        {
            throw new CliUsageException("Usage: garneto config show | set <path> <value> | edit");
        }
        var store = new Configuration.ModelSettingsStore();
        string operation = parsed.Positionals[0].ToLowerInvariant();
        switch (operation)
        {
            case "show":
                await output.WriteLineAsync(Configuration.CliModelSettings.JsonText(
                    await store.LoadAsync(cancellationToken)));
                return 0;
            case "set":
            {
                if (parsed.Positionals.Count != 3)
                {
                    throw new CliUsageException("Usage: garneto config set <path> <value>");
                }
                try
                {
                    // The file is saved only if Set succeeds. Argument and format errors from Set
                    // become usage errors, and nothing is written.
                    var settings = Configuration.CliModelSettings.Set(
                        await store.LoadAsync(cancellationToken), parsed.Positionals[1], parsed.Positionals[2]);
                    await store.SaveAsync(settings, cancellationToken);
                }
                catch (Exception exception) when (exception is ArgumentException or FormatException)
                {
                    throw new CliUsageException(exception.Message);
                }
                await output.WriteLineAsync($"Saved {parsed.Positionals[1]}.");
                return 0;
            }
            case "edit":
            {
                // Write the current document first, so the editor opens a
                // complete, valid file rather than a blank one.
                var settings = await store.LoadAsync(cancellationToken);
                await store.SaveAsync(settings, cancellationToken);
                // VISUAL takes precedence over EDITOR. The editor is given only the settings file
                // path as its argument.
                string? editor = system.GetEnvironmentVariable("VISUAL")
                    ?? system.GetEnvironmentVariable("EDITOR");
                if (string.IsNullOrWhiteSpace(editor))
                {
                    throw new CliUsageException(
                        $"Set VISUAL or EDITOR, then edit {store.FilePath}.");
                }
                var result = await system.RunCommandAsync(editor, [store.FilePath], cancellationToken);
                // A non-zero editor exit becomes a usage error carrying the editor's trimmed
                // stderr.
                if (result.ExitCode != 0)
                {
                    throw new CliUsageException($"Editor exited with code {result.ExitCode}: {result.StandardError.Trim()}");
                }
                return 0;
            }
            default:
                throw new CliUsageException("Usage: garneto config show | set <path> <value> | edit");
        }
    }

    private async Task<int> ApprovalConfigAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        // Only get and set are valid here. The mode defaults to dev and is passed to the worker
        // without being validated locally.
        string operation = parsed.Positionals[0].ToLowerInvariant();
        string mode = parsed.Value("mode") ?? "dev";
        await using var session = await ConnectAsync(parsed, cancellationToken);
        JsonElement response;
        if (operation == "get")
        {
            response = await session.Client.GetApprovalSettingsAsync(mode, cancellationToken);
        }
        else if (operation == "set")
        {
            // For set the whole of stdin is read as one JSON document. Text that is not valid JSON
            // makes JsonDocument.Parse throw, which RunAsync reports as an unexpected error.
            string text = await input.ReadToEndAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new CliUsageException("config set approvals reads a JSON object from stdin.");
            }
            using var document = JsonDocument.Parse(text);
            // Clone makes the element independent of the JsonDocument, which is disposed when this
            // block ends.
            response = await session.Client.PutApprovalSettingsAsync(
                mode, document.RootElement.Clone(), cancellationToken);
        }
        else
        {
            throw new CliUsageException("config operation must be get or set.");
        }
        await output.WriteLineAsync(JsonSerializer.Serialize(response, Json));
        return 0;
    }

    /// <summary>
    /// Rules are listed from the local settings and --cwd without contacting the worker. --target
    /// is passed through as given.
    /// </summary>
    private async Task<int> RulesAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        if (parsed.Positionals.Count != 1
            || !parsed.Positionals[0].Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException("Usage: garneto rules list [--target <workspace-relative-path>]");
        }
        string workspace = Path.GetFullPath(parsed.Value("cwd") ?? system.CurrentDirectory);
        var store = new Configuration.ModelSettingsStore();
        var settings = await store.LoadAsync(cancellationToken);
        var rules = Configuration.CliRuleInspector.List(
            settings, workspace, parsed.Value("target"));
        if (parsed.Has("json"))
        {
            await output.WriteLineAsync(JsonSerializer.Serialize(new { rules }, Json));
            return 0;
        }
        if (rules.Count == 0)
        {
            await output.WriteLineAsync("No rules configured.");
            return 0;
        }
        foreach (var rule in rules)
        {
            // Each line shows on or off, then "applies" or "skips" right-aligned to 7 characters,
            // the size in characters, the name and the scope.
            await output.WriteLineAsync(
                $"{(rule.Enabled ? "on " : "off")} {(rule.Applies ? "applies" : "skips"),7}  {rule.Size,6} chars  {rule.Name}  ({rule.AppliesTo})");
        }
        return 0;
    }

    private async Task<int> TerminalAsync(ParsedCliArguments parsed)
    {
        string action = parsed.Positionals.Count == 1
            ? parsed.Positionals[0].ToLowerInvariant()
            : string.Empty;
        if (action is not ("install" or "remove"))
        {
            throw new CliUsageException(
                "Usage: garneto terminal install [--font <name>] | garneto terminal remove");
        }
        // A missing LOCALAPPDATA is taken to mean Windows Terminal is absent, and both install and
        // remove stop with a usage error.
        string? local = system.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(local))
        {
            throw new CliUsageException(
                "The GarneTo terminal profile is for Windows Terminal, which this system does not have.");
        }
        if (action == "remove")
        {
            // Remove reports through its boolean whether a profile was actually there.
            await output.WriteLineAsync(TerminalProfile.Remove(local)
                ? "Removed the GarneTo profile from Windows Terminal."
                : "There was no GarneTo profile to remove.");
            return 0;
        }
        string? chosenFont;
        string profilePath;
        try
        {
            // The profile points at this executable only when it is the garneto launcher
            // itself. When the process is some other host, null is passed instead.
            string? launcher = Environment.ProcessPath;
            string? cli = launcher is not null
                && Path.GetFileNameWithoutExtension(launcher)
                    .Equals("garneto", StringComparison.OrdinalIgnoreCase)
                ? launcher
                : null;
            // The font is chosen in order: --font, then the font TerminalProfile.InstalledFont
            // finds, then "Cascadia Code".
            chosenFont = parsed.Value("font")
                ?? TerminalProfile.InstalledFont(local)
                ?? "Cascadia Code";
            profilePath = TerminalProfile.Install(local, chosenFont, cli);
        }
        catch (ArgumentException exception)
        {
            throw new CliUsageException(exception.Message);
        }
        await output.WriteLineAsync(
            $"Added the GarneTo profile to Windows Terminal ({profilePath}).");
        await output.WriteLineAsync("Open it from the new-tab menu, or run: wt -p GarneTo");
        return 0;
    }

    /// <summary>
    /// Every check runs even after an earlier one fails, so the report is always complete. The exit
    /// code is 0 when all pass and 2 otherwise.
    /// </summary>
    private async Task<int> DoctorAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        bool ok = true;
        // A bundled worker executable makes the dotnet check unnecessary, so dotnet is probed only
        // when the bundle is missing.
        if (system.FileExists(WorkerProcess.BundledWorkerExecutable()))
        {
            await output.WriteLineAsync("✓ worker is bundled; .NET is not needed");
        }
        else if (system.CommandExists("dotnet"))
        {
            await output.WriteLineAsync("✓ dotnet is available");
        }
        else
        {
            ok = false;
            await output.WriteLineAsync("✗ dotnet is missing — install the .NET runtime or SDK and add it to PATH");
        }
        if (system.CommandExists("git"))
        {
            await output.WriteLineAsync("✓ git is available");
        }
        else
        {
            ok = false;
            await output.WriteLineAsync("✗ git is missing — install Git and add it to PATH");
        }
        string workspace = Path.GetFullPath(parsed.Value("cwd") ?? system.CurrentDirectory);
        if (system.DirectoryExists(workspace))
        {
            await output.WriteLineAsync("✓ workspace: " + workspace);
        }
        else
        {
            ok = false;
            await output.WriteLineAsync("✗ workspace is missing: " + workspace);
        }
        // Only provider keys in the environment are checked here; a cloud login does not satisfy
        // this line.
        if (ProviderEnvironment.HasAnyKey(system))
        {
            await output.WriteLineAsync("✓ provider key is configured");
        }
        else
        {
            ok = false;
            await output.WriteLineAsync("✗ provider key is missing — set a supported provider API key environment variable");
        }
        try
        {
            await using var connection = await ConnectAsync(parsed, cancellationToken);
            await connection.Client.HealthAsync(cancellationToken);
            await output.WriteLineAsync("✓ worker is available");
        }
        catch (Exception exception) when (exception is WorkerConfigurationException
            or WorkerStartException or WorkerRequestException or WorkerUnavailableException)
        {
            ok = false;
            await output.WriteLineAsync("✗ worker is unavailable — " + exception.Message);
        }
        return ok ? 0 : 2;
    }

    private async Task<int> VersionAsync()
    {
        await output.WriteLineAsync(VersionString());
        return 0;
    }

    private async Task<IWorkerSession> ConnectAsync(ParsedCliArguments parsed, CancellationToken cancellationToken)
    {
        // --worker-url takes precedence over GARNETO_WORKER_URL. --worker-path, --verbose and the
        // current directory are passed along unchanged.
        return await sessions.ConnectAsync(
            new CliConnectionOptions(
                parsed.Value("worker-url") ?? system.GetEnvironmentVariable("GARNETO_WORKER_URL"),
                parsed.Value("worker-path"),
                parsed.Has("verbose"),
                system.CurrentDirectory),
            cancellationToken);
    }

    /// <summary>
    /// The prompt comes, in order, from --prompt-file, then the positional words joined by single
    /// spaces, then piped stdin. Example: `garneto fix the tests` gives "fix the tests". File
    /// contents are returned untrimmed, while stdin text is trimmed.
    /// </summary>
    private string ResolvePrompt(ParsedCliArguments parsed)
    {
        string? file = parsed.Value("prompt-file");
        if (!string.IsNullOrWhiteSpace(file))
        {
            string path = Path.GetFullPath(file);
            if (!system.FileExists(path))
            {
                throw new CliUsageException("Prompt file does not exist: " + path);
            }
            return system.ReadAllText(path);
        }
        if (parsed.Positionals.Count > 0)
        {
            return string.Join(' ', parsed.Positionals);
        }
        // A terminal stdin is never read, so the CLI does not sit waiting for typed input.
        // Whitespace-only piped input counts as no prompt.
        if (!inputIsTerminal)
        {
            string text = input.ReadToEnd();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        throw new CliUsageException("Provide a prompt, use --prompt-file, or pipe a prompt on stdin.");
    }

    private static AutoApproval ParseApproval(ParsedCliArguments parsed)
    {
        // --yes overrides any --approve value.
        if (parsed.Has("yes")) return AutoApproval.All;

        // Matching is case-insensitive, so `--approve EDITS` gives Edits. Leaving --approve out
        // means None.
        return parsed.Value("approve")?.ToLowerInvariant() switch
        {
            null or "none" => AutoApproval.None,
            "edits" => AutoApproval.Edits,
            "commands" => AutoApproval.Commands,
            "all" => AutoApproval.All,
            _ => throw new CliUsageException("--approve must be edits, commands, all, or none.")
        };
    }

    /// <summary>
    /// A missing --timeout gives TimeSpan.Zero. The value is read as seconds with the invariant
    /// culture, so "1.5" is 1.5 seconds in every locale. Zero is accepted and negative numbers are
    /// rejected.
    /// </summary>
    private static TimeSpan ParseTimeout(string? value)
    {
        if (value is null)
        {
            return TimeSpan.Zero;
        }
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0)
        {
            throw new CliUsageException("--timeout must be a non-negative number of seconds.");
        }
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// A missing value gives the fallback. Zero and negative numbers are rejected, and the message
    /// names --limit, its only caller.
    /// </summary>
    private static int ParsePositiveInt(string? value, int fallback)
    {
        if (value is null)
        {
            return fallback;
        }
        if (!int.TryParse(value, out int parsed) || parsed <= 0)
        {
            throw new CliUsageException("--limit must be a positive integer.");
        }
        return parsed;
    }

    /// <summary>
    /// Exactly one positional is required. Both zero and two or more raise the caller's message.
    /// </summary>
    private static string SinglePositional(ParsedCliArguments parsed, string message)
    {
        if (parsed.Positionals.Count != 1)
        {
            throw new CliUsageException(message);
        }
        return parsed.Positionals[0];
    }

    /// <summary>
    /// Non-terminal output always gets 100 columns. A terminal gets its window width, or 80 when
    /// the width reads as zero or less or cannot be read.
    /// </summary>
    private int SafeWidth()
    {
        if (!outputIsTerminal)
        {
            // A carriage-return spinner or reflowed width is nonsense in a
            // pipeline; pick a stable readable width instead.
            return 100;
        }
        try
        {
            int width = Console.WindowWidth;
            return width > 0 ? width : 80;
        }
        catch (IOException)
        {
            return 80;
        }
    }

    /// <summary>
    /// Any non-empty CI value counts except "false" (in any case) and "0". Example: CI=true or CI=1
    /// gives true, while CI=FALSE gives false.
    /// </summary>
    private bool IsCi()
    {
        string? value = system.GetEnvironmentVariable("CI");
        return !string.IsNullOrEmpty(value)
            && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
            && value != "0";
    }

    /// <summary>
    /// The render options are built first, so the banner makes the same color decision as a run and
    /// a bad --color fails here too.
    /// </summary>
    private BannerOptions BannerOptionsFor(ParsedCliArguments parsed)
    {
        var render = RenderOptionsFor(parsed, parsed.Has("json"));
        return new BannerOptions(
            VersionString(), render.Width,
            ColorPolicy.ShouldUseColor(render.NoColor, render.NoColorEnvironment,
                render.ForceColorEnvironment, render.ColorAlways,
                render.OutputIsTerminal, render.Json),
            render.Ascii, render.Depth, render.OutputIsTerminal,
            render.Quiet, render.Json, render.NoColorEnvironment, render.Ci);
    }

    /// <summary>
    /// Banner.Render's text is written as is, with no newline added.
    /// </summary>
    private Task PrintBannerAsync(ParsedCliArguments parsed)
        => output.WriteAsync(Banner.Render(BannerOptionsFor(parsed)));

    /// <summary>
    /// --color is validated on every call. "never" acts like --no-color and "always" sets the
    /// always flag. NO_COLOR counts when it is non-empty, while FORCE_COLOR and GARNETO_ASCII count
    /// only when exactly "1". Terminal links require terminal output as well as the link policy.
    /// </summary>
    private RenderOptions RenderOptionsFor(ParsedCliArguments parsed, bool json)
    {
        string? color = parsed.Value("color")?.ToLowerInvariant();
        if (color is not null && color is not ("auto" or "always" or "never"))
        {
            throw new CliUsageException("--color must be auto, always, or never.");
        }
        return new RenderOptions(
            parsed.Has("quiet"),
            parsed.Has("verbose"),
            parsed.Has("no-color") || color == "never",
            SafeWidth(),
            outputIsTerminal,
            !string.IsNullOrEmpty(system.GetEnvironmentVariable("NO_COLOR")),
            system.GetEnvironmentVariable("FORCE_COLOR") == "1",
            color == "always",
            parsed.Has("ascii") || system.GetEnvironmentVariable("GARNETO_ASCII") == "1",
            json,
            outputIsTerminal && TerminalLinkPolicy.Supported(system.GetEnvironmentVariable),
            TerminalCapabilities.Detect(system.GetEnvironmentVariable),
            IsCi());
    }

    private static string VersionString()
        => CliProductVersion.Current(typeof(CliApplication).Assembly);

    /// <summary>
    /// In --json mode each error becomes one JSON object on stderr, with type "error" and the
    /// message. Otherwise the message is prefixed with "Error: ".
    /// </summary>
    private async Task WriteErrorAsync(bool json, string message)
    {
        if (json)
        {
            await error.WriteLineAsync(JsonSerializer.Serialize(new { type = "error", message }, Json));
        }
        else
        {
            await error.WriteLineAsync("Error: " + message);
        }
    }

    /// <summary>
    /// Always writes the same fixed text to stdout, whatever the flags.
    /// </summary>
    private async Task PrintUsageAsync()
    {
        await output.WriteLineAsync("garneto [options] [prompt]");
        await output.WriteLineAsync("garneto history|show|rollback|doctor|config|rules|version");
        await output.WriteLineAsync("  run flags: --model connection/model --role-model plan=connection/model --reasoning plan=high --no-rules");
        await output.WriteLineAsync("  config show | config set <path> <value> | config edit");
        await output.WriteLineAsync("  rules list [--target <path>]");
        await output.WriteLineAsync("garneto terminal install [--font <name>] | terminal remove");
    }
}
