/*
 * Result of matching a search block: resolved, not found or ambiguous.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public enum SearchBlockMatchOutcome
{
    Resolved,
    NotFound,
    Ambiguous,
}
