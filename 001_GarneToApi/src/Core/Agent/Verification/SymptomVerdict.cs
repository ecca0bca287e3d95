/*
 * Verdict on a symptom check; Unknown is member zero, so it is the default value.
 */
namespace GarneTo.Api.Core.Agent.Verification;

public enum SymptomVerdict
{
    Unknown,
    AltersBehaviour,
    NoObservableEffect,
    Incomplete
}
