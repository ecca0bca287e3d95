namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Both is 3 (WebSearch 1 | ImageGeneration 2). It does not include Execution (4) or
/// LongRunningProcess (8).
/// </summary>
[Flags]
public enum ExternalCapabilityNeed
{
    None = 0,
    WebSearch = 1 << 0,
    ImageGeneration = 1 << 1,
    Both = WebSearch | ImageGeneration,

    // Running a command.
    Execution = 1 << 2,

    // Running an interactive or long-running process.
    LongRunningProcess = 1 << 3,
}
