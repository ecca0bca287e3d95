/*
 * Outcome of an independent read: completed, deferred or declined.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

public enum IndependentReadDisposition
{
    /// <summary>Ran and answered.</summary>
    Completed,

    Deferred,

    Declined,
}
