/*
 * Internal enum naming three scratch purposes: fix, baseline and behaviour.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

internal enum ScratchPurpose
{
    Fix,
    Baseline,
    Behaviour,
}
