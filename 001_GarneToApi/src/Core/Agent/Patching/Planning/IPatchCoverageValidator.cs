/*
 * Checks a patch preview against a change plan and reports its coverage.
 */
using GarneTo.Api.Core.Agent.Patching.Engine;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

public interface IPatchCoverageValidator
{
    PatchCoverageValidationResult Validate(
        ChangePlan plan,
        PatchPreviewResult preview);
}
