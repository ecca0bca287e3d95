/*
 * Primary domain, the full domain list, and a cross-cutting flag (false by default).
 */
namespace GarneTo.Api.Core.Agent;

public sealed record TaskDomainClassification(
    TaskDomainIntent Primary,
    IReadOnlyList<TaskDomainIntent> Domains,
    bool IsCrossCutting = false);
