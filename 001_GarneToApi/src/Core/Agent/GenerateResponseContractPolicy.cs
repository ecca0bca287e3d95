using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Which Generate answers use the structured block schema: direct answers and examples, that is
/// requests the classifier read as Explain or ExampleOnly. Every other Generate answer is plain content.
/// </summary>
internal static class GenerateResponseContractPolicy
{
    public static bool RequiresStructuredBlocks(TaskType taskType, AgentIntent intent)
        => taskType == TaskType.Generate
           && (string.Equals(intent.CanonicalEnvelope?.Intent.Kind, "Explain", StringComparison.OrdinalIgnoreCase)
               || string.Equals(intent.CanonicalEnvelope?.Intent.Kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase));
}
