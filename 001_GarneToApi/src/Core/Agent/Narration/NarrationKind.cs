/*
 * Kinds of narration: plan, progress, decision, correction, verification, completion.
 */
namespace GarneTo.Api.Core.Agent.Narration;

public enum NarrationKind
{
    Plan,
    Progress,
    Decision,
    Correction,
    Verification,
    Completion,
}
