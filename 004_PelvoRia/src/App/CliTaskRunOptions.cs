/*
 * Holds the settings for one command-line task run as a positional record compared by value.
 */
using GarneTo.Contracts.Worker;

namespace PelvoRia.App;

/// <summary>
/// The last two parameters are optional, defaulting to non-terminal output and no model settings.
/// </summary>
public sealed record CliTaskRunOptions(
    string WorkspaceRoot,
    string Prompt,
    string Mode,
    string ConversationId,
    string Provider,
    string Model,
    bool UseOwnKey,
    TimeSpan Timeout,
    bool ApprovalSurfaceExpected,
    bool ShowDiff,
    bool OutputIsTerminal = false,
    WorkerModelSettings? ModelSettings = null);
