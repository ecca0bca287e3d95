namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Proven needs a failure on baseline and a pass on the patch.
/// </summary>
public enum FixProofOutcome
{
    /// <summary>The test failed on baseline and passed on patch — the fix is proven.</summary>
    Proven,
    /// <summary>The test failed on patch, or ran on baseline without failing.</summary>
    Failed,
    /// <summary>The test could not be compared.</summary>
    CouldNotProve
}
