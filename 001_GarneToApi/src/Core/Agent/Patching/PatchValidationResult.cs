/*
 * Carries a validity flag and error messages, empty by default.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public sealed class PatchValidationResult
{
    public bool IsValid { get; init; }
    public List<string> Errors { get; init; } = new();
}
