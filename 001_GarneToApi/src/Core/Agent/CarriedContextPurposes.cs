namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The purposes of code sections that earlier steps of a run hand on to an investigation: the
/// orchestrator's resolved files and retrieval hits, and what an earlier investigation pass read
/// or concluded.
/// </summary>
public static class CarriedContextPurposes
{
    public static readonly string[] All =
    [
        "resolved_file_content",
        "codebase_retrieval",
        "session_continuation_artifact",
        "llm_investigation_read_file",
        "llm_investigation_final",
    ];
}
