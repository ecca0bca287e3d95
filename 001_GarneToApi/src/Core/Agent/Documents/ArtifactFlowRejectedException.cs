/*
 * Exception type carrying a message and an optional inner exception.
 */
namespace GarneTo.Api.Core.Agent.Documents;

public sealed class ArtifactFlowRejectedException : Exception
{
    public ArtifactFlowRejectedException(string message, Exception? inner = null) : base(message, inner) { }
}
