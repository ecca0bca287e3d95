namespace GarneTo.Contracts.Worker;

public static class WorkerEventStream
{
    /// <summary>
    /// The NDJSON media type, where each line holds one JSON object.
    /// </summary>
    public const string ContentType = "application/x-ndjson";
}

public static class WorkerEventTypes
{
    public const string Status = "status";
    public const string Narration = "narration";
    public const string ApprovalRequired = "approval_required";
    public const string FileChanged = "file_changed";
    public const string Completed = "completed";
    public const string Failed = "failed";
}
