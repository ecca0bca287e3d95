/*
 * Keeps two sets of per-run counters in AsyncLocal arrays, so each async execution context has its
 * own counts. The bridge counters are zeroed by ResetRun and read back through the properties. The
 * fix-targeting counters are created on the first record, then handed to RunMetricsFile and
 * cleared by RecordRun.
 */
namespace GarneTo.Api.Core.Agent.Patching;

/// <summary>Per-run counters of the structural modify bridge, read once at the end of the run.</summary>
public static class ModifyStructuralBridge
{
    /// <summary>
    /// Index 0 counts attempts, 1 counts prevented redundant writes and 2 counts deterministic
    /// structural successes; a null array reads as all zeros.
    /// </summary>
    private static readonly AsyncLocal<int[]?> Counters = new();

    public static int RunBridgeAttempted => Counters.Value?[0] ?? 0;

    public static int RunRedundantWritePrevented => Counters.Value?[1] ?? 0;

    public static int RunDeterministicStructuralSuccess => Counters.Value?[2] ?? 0;

    public static void ResetRun() => Counters.Value = new int[3];

    public static void RecordAttempt(bool redundantWritePrevented, bool deterministicSuccess)
    {
        // Creates the array when ResetRun was not called first, so recording works without a
        // reset.
        var counters = Counters.Value ??= new int[3];
        counters[0]++;
        counters[1] += redundantWritePrevented ? 1 : 0;
        counters[2] += deterministicSuccess ? 1 : 0;
    }
}

/// <summary>Per-run fix targeting: planned, applied and prevented targets, rolled up at run end.</summary>
public static class FixTargetingMetrics
{
    private static readonly AsyncLocal<int[]?> Counters = new();

    public static void RecordPlanned() => (Counters.Value ??= new int[3])[0]++;

    public static void RecordApplied() => (Counters.Value ??= new int[3])[1]++;

    public static void RecordPrevented() => (Counters.Value ??= new int[3])[2]++;

    public static void RecordRun(string? workspaceRoot, string correlationId)
    {
        var counters = Counters.Value;
        // Cleared before the checks, so a run without a workspace root still drops its counts
        // instead of carrying them into the next run in this context.
        Counters.Value = null;
        if (counters is null || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        RunMetricsFile.Append(workspaceRoot, "fix_targeting", new { correlationId, planned = counters[0], applied = counters[1], prevented = counters[2] });
    }
}
