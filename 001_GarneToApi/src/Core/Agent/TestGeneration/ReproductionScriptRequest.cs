namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// What a reproduction script is written from: the report, what the investigation established, and the code under
/// test — plus, on a retry, the script that did not work and what its run found.
/// </summary>
/// <param name="Objective">What the user experiences now that should not happen.</param>
/// <param name="Evidence">Facts the investigation established about the current behaviour.</param>
/// <param name="CodeUnderTest">The code the script should exercise, however much was read of it.</param>
/// <param name="PreviousAttempt">The script the retry is revising, when there was one.</param>
/// <param name="PreviousAttemptOutput">What running that script reported.</param>
/// <param name="WorkspaceRoot">The project root the script runs in — the optional file-read request is read here.</param>
/// <param name="ProjectFiles">The project's workspace-relative file list, so a request names real paths.</param>
public sealed record ReproductionScriptRequest(
    string Objective,
    IReadOnlyList<string> Evidence,
    string? CodeUnderTest,

    // Only on a retry: the first attempt carries none.
    ReproductionScript? PreviousAttempt = null,
    string? PreviousAttemptOutput = null,
    string? WorkspaceRoot = null,
    IReadOnlyList<string>? ProjectFiles = null);
