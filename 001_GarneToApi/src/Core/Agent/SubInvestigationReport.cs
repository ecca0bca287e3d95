using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>One sub-question an investigation breaks a query into.</summary>
public sealed record InvestigationSubQuestion(string Id, string Question, IReadOnlyList<string> Files);

/// <summary>What a sub-investigation hands back to the compiler for the parent pack.</summary>
public sealed record SubInvestigationReport(
    string Id,
    string Question,
    string Status,
    string? Answer,
    IReadOnlyList<InvestigationEvidence> Evidence,
    IReadOnlyList<CodeContextSection> Sections,
    IReadOnlyList<string> Files,
    int Calls,
    int InputTokens,
    int OutputTokens,
    int ReservedTokens,
    double DurationMs,
    string? Reason);
