/*
 * Flags for validation issues; they combine, so Unparseable plus AnchorMismatch is 3.
 */
namespace GarneTo.Api.Core.Agent.Models;

[Flags]
public enum ValidationIssueKind
{
    None = 0,
    Unparseable = 1 << 0,
    AnchorMismatch = 1 << 1,
}
