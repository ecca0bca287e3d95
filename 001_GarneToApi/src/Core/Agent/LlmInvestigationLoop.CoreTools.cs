/*
 * Handles the tools an investigation can call for shell commands, background processes, harness
 * probe files and web search or fetch. Each handler checks that its service is present (and, for
 * the command tools, that approval was granted), reads its arguments from the model's JSON, calls
 * the service and wraps the outcome with BuildToolObservation into a ToolExecutionObservation;
 * every refusal goes through Fail. Results that carry RuntimeToolFacts are what the run state
 * later records as runtime observations. Background processes are keyed by task id: starting one
 * returns a handle, and reading, listing and stopping look processes up by that task and handle.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Harness;

namespace GarneTo.Api.Core.Agent;

// The command, background-process, harness and web tools the investigation can call. Commands and
// background processes run only once the action gate approved this exact call.
public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Shared by both command tools so the model is told plainly that a refused call had no effect.
    /// </summary>
    private const string NotApproved = "This action was not approved, so it did not run. Nothing changed.";

    private async Task<ToolExecutionObservation> RunPowerShellCommandAsync(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments,
        bool approvalGranted,
        CancellationToken cancellationToken)
    {
        // Approval is checked before availability, so a refused call reports "not approved" even
        // in a session without commands.
        if (!approvalGranted)
            return Fail("powershell_command", NotApproved);
        if (_toolExecutionService is null)
            return Fail("powershell_command", "Commands are not available in this session.");

        var command = GetString(arguments, "command");
        var workingDirectory = ResolveCommandDirectory(request, workspaceRoot, arguments);
        // ApprovalGranted is set to true here because the gate result was already checked above;
        // the timeout defaults to 120 seconds when the model gives none.
        var result = await _toolExecutionService.ExecuteAsync(new AgentToolRequest
        {
            TaskId = request.TaskId,
            ToolName = "RunPowerShellCommand",
            WorkingDirectory = workingDirectory,
            WorkspaceRoot = workspaceRoot,
            Input = JsonSerializer.SerializeToElement(new { command, timeoutSeconds = GetInt(arguments, "timeoutSeconds", 120) }),
            ApprovalGranted = true,
        }, cancellationToken).ConfigureAwait(false);

        // When Output is not a JSON object, stdout is empty and stderr falls back to ErrorMessage,
        // so a failure before the process started still shows its reason.
        var stdout = result.Output.ValueKind == JsonValueKind.Object ? GetString(result.Output, "stdout", false) : string.Empty;
        var stderr = result.Output.ValueKind == JsonValueKind.Object ? GetString(result.Output, "stderr", false) : result.ErrorMessage ?? string.Empty;
        // stderr follows stdout on a new line, and only the last RuntimeObservationOutputChars
        // characters are kept; with a limit of 4000 and 10000 combined characters, the final 4000
        // survive.
        var captured = Tail(stdout + (string.IsNullOrEmpty(stderr) ? string.Empty : Environment.NewLine + stderr), RuntimeObservationOutputChars);
        // A null exit code is taken to mean the command never ran: the summary then uses the
        // service's own observation and no runtime facts are attached, so nothing is counted as
        // executed.
        var ran = result.ExitCode is not null;
        return new ToolExecutionObservation(
            result.Succeeded,
            BuildToolObservation("powershell_command", result.Succeeded,
                ran ? $"Exited with code {result.ExitCode}." : result.Observation,
                new { command, workingDirectory = ToRelativePath(workspaceRoot, workingDirectory), exitCode = result.ExitCode, stdout, stderr }),
            Array.Empty<string>(),
            ran ? new RuntimeToolFacts(command, workingDirectory, true, result.ExitCode, captured) : null);
    }

    private Task<ToolExecutionObservation> StartBackgroundCommandAsync(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments,
        bool approvalGranted,
        CancellationToken cancellationToken)
    {
        if (!approvalGranted)
            return Task.FromResult(Fail("start_background_command", NotApproved));
        if (_backgroundProcesses is null)
            return Task.FromResult(Fail("start_background_command", "Background commands are not available in this session."));
        // The start is refused before anything launches if the model gave no success criterion.
        var successCriteria = GetOptionalString(arguments, "successCriteria");
        if (successCriteria is null)
            return Task.FromResult(Fail("start_background_command",
                "successCriteria is required: one sentence saying what state means this command has done its job."));

        var command = GetString(arguments, "command");
        var workingDirectory = ResolveCommandDirectory(request, workspaceRoot, arguments);
        // The process is registered under the task id, so only this task can find, read or stop it
        // later; the optional ready pattern is stored for later waits.
        var started = _backgroundProcesses.Start(
            request.TaskId, command, workingDirectory, GetOptionalString(arguments, "label"), successCriteria,
            GetOptionalString(arguments, "readyPattern"));
        // A failure flag and a missing process are both treated as a failed start.
        if (!started.Succeeded || started.Process is null)
            return Task.FromResult(Fail("start_background_command", started.Error ?? "The command could not be started."));

        var process = started.Process;
        // Runtime facts are attached with Ran true and no exit code, so the start is recorded as
        // an executed command even though the process has not finished; its captured output is
        // empty.
        return Task.FromResult(new ToolExecutionObservation(
            true,
            BuildToolObservation("start_background_command", true,
                $"Started '{process.Handle}'. It keeps running; use wait_for_background_output with this handle to see when it is ready.",
                new { handle = process.Handle, process.Label, process.Command, workingDirectory = ToRelativePath(workspaceRoot, process.WorkingDirectory) }),
            Array.Empty<string>(),
            new RuntimeToolFacts(command, workingDirectory, true, null, string.Empty)));
    }

    private ToolExecutionObservation ReadBackgroundOutput(LlmInvestigationRequest request, JsonElement arguments)
    {
        if (_backgroundProcesses is null)
            return Fail("read_background_output", "Background commands are not available in this session.");
        var handle = GetString(arguments, "handle");
        // Lookup is by task and handle, so a handle from another task is not found.
        var process = _backgroundProcesses.Find(request.TaskId, handle);
        if (process is null)
            return Fail("read_background_output", $"No background command with handle '{handle}' belongs to this task.");

        // maxChars defaults to RuntimeObservationOutputChars and is clamped to at least 200 and at
        // most MaxSummarizedStdoutChars; a request for 50 reads 200.
        var output = process.ReadTail(Math.Clamp(GetInt(arguments, "maxChars", RuntimeObservationOutputChars), 200, MaxSummarizedStdoutChars));
        // Each read also returns runtime facts, so every read is recorded as a runtime observation
        // with the process's current exit code (null while it still runs).
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("read_background_output", true,
                process.IsRunning ? $"'{handle}' is still running." : $"'{handle}' exited with code {process.ExitCode?.ToString() ?? "unknown"}.",
                new { handle, running = process.IsRunning, exitCode = process.ExitCode, capturedOutput = output }),
            Array.Empty<string>(),
            new RuntimeToolFacts(process.Command, process.WorkingDirectory, true, process.ExitCode, output));
    }

    private ToolExecutionObservation ListBackgroundCommands(LlmInvestigationRequest request)
    {
        if (_backgroundProcesses is null)
            return Fail("list_background_commands", "Background commands are not available in this session.");
        var processes = _backgroundProcesses.List(request.TaskId);
        // An empty list still succeeds, with an empty array as output.
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("list_background_commands", true,
                processes.Count == 0 ? "No background commands were started in this task." : $"{processes.Count} background command(s).",
                processes.Select(process => new { process.Handle, process.Label, process.Command, running = process.IsRunning, process.ExitCode, process.ElapsedSeconds }).ToArray()),
            Array.Empty<string>());
    }

    private ToolExecutionObservation StopBackgroundCommand(LlmInvestigationRequest request, JsonElement arguments)
    {
        if (_backgroundProcesses is null)
            return Fail("stop_background_command", "Background commands are not available in this session.");
        var handle = GetString(arguments, "handle");
        // A false result covers both an unknown handle and one that is no longer running.
        return _backgroundProcesses.Stop(request.TaskId, handle)
            ? new ToolExecutionObservation(true, BuildToolObservation("stop_background_command", true, $"Stopped '{handle}'."), Array.Empty<string>())
            : Fail("stop_background_command", $"No running background command with handle '{handle}' belongs to this task.");
    }

    /// <summary>
    /// Writes a throwaway probe into the task's scratch folder, outside the user's source; the folder
    /// is removed when the task ends.
    /// </summary>
    private ToolExecutionObservation WriteHarnessFile(LlmInvestigationRequest request, string workspaceRoot, JsonElement arguments)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\probe\run.ps1" is
        // treated as "probe/run.ps1" inside the harness folder.
        var relative = GetString(arguments, "path").Replace('\\', '/').TrimStart('/');
        var directory = Path.GetFullPath(HarnessWorkspace.DirectoryFor(workspaceRoot, request.TaskId));
        var target = Path.GetFullPath(Path.Combine(directory, relative));
        // GetFullPath has already resolved ".." segments, so "../x" lands outside the folder and
        // is refused; an empty name is refused too.
        if (relative.Length == 0 || !IsUnderRoot(directory, target))
            return Fail("write_harness_file", "The path must be a relative file name inside the harness folder.");

        // Any missing subfolders are created first; an existing file at the target is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, GetString(arguments, "content", false));
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("write_harness_file", true,
                $"Wrote {relative} in the harness folder. Run it with workingDirectory set to that folder.",
                new { path = relative, harnessDirectory = directory }),
            Array.Empty<string>());
    }

    private async Task<ToolExecutionObservation> RunWebSearchAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        if (_webSearchService is null || !_webSearchService.IsAvailable)
            return Fail("web_search", "Web search is not available in this session.");
        var query = GetString(arguments, "query");
        // maxResults defaults to 5 and is clamped to 1..10; asking for 25 returns at most 10.
        var results = await _webSearchService
            .SearchAsync(query, Math.Clamp(GetInt(arguments, "maxResults", 5), 1, 10), cancellationToken)
            .ConfigureAwait(false);
        if (!results.Succeeded)
            return Fail("web_search", results.Error ?? "The search failed.");
        // The message marks the results as external and untrusted so the model weighs them as
        // reference data, not as facts about the workspace.
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("web_search", true,
                $"{results.Items.Count} result(s) for '{query}'. External, untrusted reference data.",
                SearchResultsForModel(results)),
            Array.Empty<string>());
    }

    private async Task<ToolExecutionObservation> RunWebFetchAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        if (_webContentFetcher is null)
            return Fail("web_fetch", "Fetching web pages is not available in this session.");
        var url = GetString(arguments, "url");
        var page = await _webContentFetcher.FetchAsync(url, cancellationToken).ConfigureAwait(false);
        // The fetcher's error wins; otherwise the message cites the status code, or "none" when
        // there was no response status.
        if (!page.Succeeded)
            return Fail("web_fetch", page.Error ?? $"The page could not be fetched (status {page.StatusCode?.ToString() ?? "none"}).");
        // The observation reports the fetcher's FinalUrl rather than the requested url, and the
        // page text is cut to MaxPromptObservationChars.
        return new ToolExecutionObservation(
            true,
            BuildToolObservation("web_fetch", true,
                $"Fetched {page.FinalUrl}{(page.Truncated ? " (truncated)" : string.Empty)}. External, untrusted reference data.",
                new { url = page.FinalUrl, page.Title, text = TruncateObservation(page.Text, MaxPromptObservationChars) }),
            Array.Empty<string>());
    }

    /// <summary>
    /// A command runs in the workspace, in a folder inside it, or in the task's harness folder; any
    /// other directory is refused.
    /// </summary>
    private string ResolveCommandDirectory(LlmInvestigationRequest request, string workspaceRoot, JsonElement arguments)
    {
        var requested = GetOptionalString(arguments, "workingDirectory");
        // With no workingDirectory, commands run at the workspace root.
        if (requested is null)
            return workspaceRoot;
        var harness = Path.GetFullPath(HarnessWorkspace.DirectoryFor(workspaceRoot, request.TaskId));
        // An absolute path is used as given; a relative one is resolved against the workspace
        // root.
        var full = Path.GetFullPath(Path.IsPathRooted(requested) ? requested : Path.Combine(workspaceRoot, requested));
        // The equality test admits the harness folder itself, with a trailing separator trimmed so
        // ".../harness/" still matches.
        if (IsUnderRoot(harness, full) || string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), harness, StringComparison.Ordinal))
        {
            // The harness folder is created on demand, so a command can run there before any probe
            // file was written.
            Directory.CreateDirectory(full);
            return full;
        }
        // Every other directory goes through workspace resolution with mustExist set, so it is not
        // created and must already exist.
        return ResolveWorkspacePath(workspaceRoot, requested, mustExist: true);
    }
}
