using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Rendering;

public enum ThemeRole
{
    Phase, Cause, Path, Muted, Spinner, SpinnerWaiting, Status, Success, SuccessStrong, Failure, Warning,
    Added, Removed, DiffAdded, DiffRemoved, DiffContext, Edit, Code, Emphasis, Border, CauseBorder, PhaseBorder,
    PlanBorder, ApprovalBorder, ApprovalTitle
}

public enum BadgeKind { Search, Inspect, Run, Change, Other, Phase, Cause, Note }

/// <summary>
/// None writes no colour escapes; Ansi and Ansi256 both map colours to the xterm-256 palette.
/// </summary>
public enum ColorDepth { None, Ansi, Ansi256, TrueColor }

/// <summary>
/// Shows one run: its start line, each worker event, and its end.
/// </summary>
public interface IRunRenderer
{
    void RenderStart(RunDescriptor descriptor);
    void RenderEvent(WorkerTaskEvent item);
    void RenderEnd(RunCompletion completion);
}

public sealed record RunCompletion(
    string Status,
    int ExitCode,
    string Message,
    TimeSpan Duration,
    CliUsageSummary Usage,
    IReadOnlyList<string> ChangedFiles,
    string TaskId,
    IReadOnlyList<FileChange>? FileChanges = null,
    JsonElement? Outcome = null,
    JsonElement? Noticed = null,
    JsonElement? Findings = null,
    JsonElement? Options = null);

/// <summary>
/// Lines added and removed in one file.
/// </summary>
public sealed record FileChange(string Path, int Added, int Removed)
{
    /// <summary>
    /// Counts the +/- lines of each file section of a unified diff. A diff without "+++ " headers
    /// (a bare hunk) counts toward fallbackPath, when given.
    /// </summary>
    public static IEnumerable<FileChange> FromUnifiedDiff(string? diff, string? fallbackPath = null)
    {
        if (string.IsNullOrWhiteSpace(diff)) yield break;
        string? path = fallbackPath, oldPath = null;
        int added = 0, removed = 0;
        foreach (var line in diff.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith("--- ", StringComparison.Ordinal))
            {
                if (path is not null && added + removed > 0) yield return new FileChange(path, added, removed);
                (oldPath, path, added, removed) = (Name(line), null, 0, 0);
            }
            else if (line.StartsWith("+++ ", StringComparison.Ordinal))
            {
                // A deleted file's new side is /dev/null, so it keeps its old name.
                path = Name(line) is "/dev/null" ? oldPath : Name(line);
            }
            else if (line.StartsWith('+')) added++;
            else if (line.StartsWith('-')) removed++;
        }
        if (path is not null && added + removed > 0) yield return new FileChange(path, added, removed);
    }

    private static string Name(string header)
    {
        var name = header[4..].Split('\t')[0].Trim();
        return name.StartsWith("a/", StringComparison.Ordinal) || name.StartsWith("b/", StringComparison.Ordinal) ? name[2..] : name;
    }
}

public static class ColorPolicy
{
    /// <summary>
    /// JSON output and --no-color never colour; --color always does; then NO_COLOR turns colour off
    /// and FORCE_COLOR=1 on; otherwise colour follows whether the output is a terminal.
    /// </summary>
    public static bool ShouldUseColor(bool noColor, bool noColorEnvironment, bool forceColorEnvironment, bool colorAlways, bool outputIsTerminal, bool json)
    {
        if (json || noColor) return false;
        if (colorAlways) return true;
        if (noColorEnvironment) return false;
        return forceColorEnvironment || outputIsTerminal;
    }
}

public static class TerminalCapabilities
{
    public static ColorDepth Detect(Func<string, string?> environment)
    {
        var term = environment("TERM") ?? string.Empty;
        if (term == "dumb") return ColorDepth.None;
        if (environment("COLORTERM") is "truecolor" or "24bit" || environment("WT_SESSION") is not null) return ColorDepth.TrueColor;
        return term.Contains("256color", StringComparison.Ordinal) ? ColorDepth.Ansi256 : ColorDepth.Ansi;
    }

    /// <summary>
    /// Turns on escape-sequence processing for the Windows console; other terminals have it. False
    /// when the console refuses, so the caller falls back to plain output.
    /// </summary>
    public static bool EnableVirtualTerminal()
    {
        if (!OperatingSystem.IsWindows()) return true;
        var handle = GetStdHandle(-11);
        return GetConsoleMode(handle, out var mode) && SetConsoleMode(handle, mode | 0x0004);
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GetStdHandle(int handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetConsoleMode(IntPtr handle, out uint mode);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleMode(IntPtr handle, uint mode);
}

/// <summary>
/// Terminals known to follow OSC 8 file links.
/// </summary>
public static class TerminalLinkPolicy
{
    public static bool Supported(Func<string, string?> environment)
        => environment("WT_SESSION") is not null
            || environment("TERM_PROGRAM") is "iTerm.app" or "WezTerm" or "vscode"
            || environment("KITTY_WINDOW_ID") is not null
            || int.TryParse(environment("VTE_VERSION"), out var vte) && vte >= 5000;
}

/// <summary>
/// The one live "working" line. It is drawn only on a terminal and is cleared before any other
/// text is written, so output never lands on top of it.
/// </summary>
public sealed class Spinner(TextWriter output, bool enabled, Theme theme)
{
    private readonly object sync = new();
    private int frame;
    private int visibleWidth;

    public void Update(string label)
    {
        if (!enabled) return;
        lock (sync)
        {
            var text = theme.SpinnerFrames[frame++ % theme.SpinnerFrames.Count] + " " + theme.Normalize(label);
            Erase();
            output.Write(theme.Style(text, ThemeRole.Spinner));
            output.Flush();
            visibleWidth = text.Length;
        }
    }

    public void Clear()
    {
        lock (sync) Erase();
    }

    public void BeforePrintedLine() => Clear();

    private void Erase()
    {
        if (visibleWidth == 0) return;
        output.Write("\r" + new string(' ', visibleWidth) + "\r");
        visibleWidth = 0;
    }
}
