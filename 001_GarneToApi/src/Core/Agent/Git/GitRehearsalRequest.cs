/*
 * Carries a rehearsal operation, its target revision and claim text.
 */
namespace GarneTo.Api.Core.Agent.Git;

internal sealed record GitRehearsalRequest(
    GitRehearsalOperation Operation,
    string TargetRevision,
    string Claim);
