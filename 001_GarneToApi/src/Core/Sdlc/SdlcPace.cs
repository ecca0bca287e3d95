/*
 * Works out a project's schedule pace from its stages. Each stage gets a due time and a pace
 * (Behind, Ahead, OnPlan or NotStarted) with a variance. Evaluate then rolls these up: any
 * unfinished stage past due makes the project Behind by the largest overdue span. Otherwise the
 * last finished stage's pace stands, or OnPlan when no stage has finished.
 */
using GarneTo.Api.Core.Sdlc;

namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcProjectPace(
    SdlcPaceKind Kind,
    TimeSpan Variance,
    IReadOnlyList<SdlcStagePace> Stages)
{
    /// <summary>
    /// Rounds to two decimals, so 90 minutes gives 1.5.
    /// </summary>
    public double VarianceHours => Math.Round(Variance.TotalHours, 2);
}

public static class SdlcPace
{
    /// <summary>
    /// A stage finished at least one day before its due time counts as Ahead.
    /// </summary>
    private static readonly TimeSpan SavedThreshold = TimeSpan.FromDays(1);

    public static SdlcProjectPace Evaluate(SdlcProject project, DateTimeOffset now)
    {
        var stages = project.Stages.Select(stage => Of(stage, DueAt(stage, project.Delivery), now)).ToList();

        // Pairs each stage with its pace by index, which works because stages was built in the
        // same order as project.Stages.
        var behind = project.Stages
            .Select((stage, index) => (Stage: stage, Pace: stages[index]))
            .Where(item => item.Stage.FinishedAt == null && item.Pace.Kind == SdlcPaceKind.Behind)
            .Select(item => item.Pace.Variance)
            .ToList();

        if (behind.Count > 0)
        {
            return new SdlcProjectPace(SdlcPaceKind.Behind, behind.Max(), stages);
        }

        var last = project.Stages
            .Select((stage, index) => (Stage: stage, Pace: stages[index]))
            .LastOrDefault(item => item.Stage.FinishedAt != null);

        // When no stage has finished, the default tuple leaves Stage null.
        return last.Stage is null
            ? new SdlcProjectPace(SdlcPaceKind.OnPlan, TimeSpan.Zero, stages)
            : new SdlcProjectPace(last.Pace.Kind, last.Pace.Variance, stages);
    }

    /// <summary>A stage is due at the close of the STATED target date, in the project's delivery timezone.</summary>
    internal static DateTimeOffset DueAt(SdlcStage stage, DateTimeOffset delivery)
    {
        // Midnight after PlannedFinish at the delivery offset. For example, 10 March at +02:00
        // gives 11 March 00:00 +02:00.
        var close = new DateTimeOffset(stage.PlannedFinish.ToDateTime(TimeOnly.MinValue), delivery.Offset).AddDays(1);
        // On the delivery date itself, the delivery time is the due time instead.
        var todayAtDelivery = DateOnly.FromDateTime(delivery.DateTime) == stage.PlannedFinish;

        // Due time is automatically the deadline of the last day in that timezone.
        return todayAtDelivery ? delivery : close;
    }

    private static SdlcStagePace Of(SdlcStage stage, DateTimeOffset due, DateTimeOffset now)
    {
        if (stage.FinishedAt is { } finished)
        {
            // A finish three hours after the due time gives Behind with a variance of +3h.
            var variance = finished - due;
            var kind = variance > TimeSpan.Zero ? SdlcPaceKind.Behind
                : -variance >= SavedThreshold ? SdlcPaceKind.Ahead
                : SdlcPaceKind.OnPlan;
            return new SdlcStagePace(stage.Key, kind, variance);
        }

        if (now > due)
        {
            return new SdlcStagePace(stage.Key, SdlcPaceKind.Behind, now - due);
        }

        // Stages not yet due carry no variance.
        return new SdlcStagePace(stage.Key, stage.Status == SdlcStageStatus.NotStarted ? SdlcPaceKind.NotStarted : SdlcPaceKind.OnPlan, TimeSpan.Zero);
    }
}
