/*
 * Immutable records holding rendering settings, a run's identifying details, and a call and token
 * usage summary with optional raw JSON metrics.
 */
using System.Text.Json;

namespace PelvoRia.Rendering;

/// <summary>
/// Every flag defaults to off, width to 100 and color depth to 256-color ANSI, so callers name only
/// the options they change.
/// </summary>
public sealed record RenderOptions(
    bool Quiet = false,
    bool Verbose = false,
    bool NoColor = false,
    int Width = 100,
    bool OutputIsTerminal = false,
    bool NoColorEnvironment = false,
    bool ForceColorEnvironment = false,
    bool ColorAlways = false,
    bool Ascii = false,
    bool Json = false,
    bool Hyperlinks = false,
    ColorDepth Depth = ColorDepth.Ansi256,
    bool Ci = false);

public sealed record RunDescriptor(
    string TaskId,
    string Workspace,
    string Mode,
    string Provider,
    string Model,
    string CliVersion);

public sealed record CliUsageSummary(
    int Calls,
    int InputTokens,
    int OutputTokens)
{
    /// <summary>
    /// Nullable raw JSON elements, so these metrics may be absent and their shape isn't fixed by
    /// this type.
    /// </summary>
    public JsonElement? PhaseWallTime { get; init; }

    public JsonElement? SubInvestigations { get; init; }

    public JsonElement? ProofMetrics { get; init; }
}
