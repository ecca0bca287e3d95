namespace GarneTo.Api.Core.ActionContract.Agent;

/// <summary>End-of-run ratio of modify paths that reached an apply; inert when no modify path ran.</summary>
public static class ModifyApplyRatio
{
    private static readonly AsyncLocal<int[]?> Counters = new();

    public static void RecordModifyPath(bool applied)
    {
        var counters = Counters.Value ??= new int[2];
        counters[0]++;
        counters[1] += applied ? 1 : 0;
    }

    public static double? TakeRunRatio(string correlationId)
    {
        var counters = Counters.Value;
        Counters.Value = null;
        return counters is null || counters[0] == 0 ? null : (double)counters[1] / counters[0];
    }
}
