namespace GarneTo.Api.Core.Agent.Runtime;

/// <summary>Counts the runs in flight; each EnterRun is paired with one ExitRun.</summary>
public static class ProviderInvocationGovernor
{
    private static int _activeRuns;

    public static int ActiveRuns => Volatile.Read(ref _activeRuns);

    public static void EnterRun() => Interlocked.Increment(ref _activeRuns);

    public static void ExitRun() => Interlocked.Decrement(ref _activeRuns);
}
