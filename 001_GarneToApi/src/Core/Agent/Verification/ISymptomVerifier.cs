/*
 * Checks a symptom against a diff, with optional structural findings that default to null,
 * returning a SymptomCheck.
 */
namespace GarneTo.Api.Core.Agent.Verification;

public interface ISymptomVerifier
{
    Task<SymptomCheck> CheckAsync(
        string symptom,
        string diff,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? structuralFindings = null);
}
