namespace GarneTo.Contracts.Reporting;

public static class UserReportLimits
{
    public const int DescriptionCharacters = 5_000;
    public const int ExpectedBehaviorCharacters = 2_000;
    /// <summary>
    /// Both byte caps are powers of two: 262,144 is 256 KiB and 5,242,880 is 5 MiB.
    /// </summary>
    public const int SnapshotBytes = 262_144;
    public const int ScreenshotBytes = 5_242_880;
    public const int SnapshotEvents = 80;
    public const int SnapshotEventCharacters = 300;
    public const int SnapshotEventFiles = 10;
    public const int SnapshotFailureCharacters = 500;
}
