/*
 * Settings for the validation loop; ValidationLoopService reads Enabled and MaxRepairPasses,
 * clamping the latter to one or two.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class ValidationLoopOptions
{
    public const string SectionName = "ValidationLoop";

    public bool Enabled { get; set; } = true;
    public int MaxRepairPasses { get; set; } = 1;
    public int CommandTimeoutSeconds { get; set; } = 240;
    public int MaxOutputChars { get; set; } = 8_000;
    public int MaxDiagnostics { get; set; } = 200;
}
