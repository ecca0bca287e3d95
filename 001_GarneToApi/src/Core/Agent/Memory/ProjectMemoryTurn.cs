namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Everything a project memory keeper needs to know about the run it just watched.
/// </summary>
/// <param name="OwnFollowUp">
/// The assistant's own follow-up work within this run, which the user did not ask for;
/// <see cref="Request"/> still holds what the user asked.
/// </param>
public sealed record ProjectMemoryTurn(
    string Request,
    string Reply,
    string Status,
    bool? Applied,
    IReadOnlyList<string> FilesChanged,
    string? NotAppliedReason,
    DateOnly Date,
    string? OwnFollowUp = null);
