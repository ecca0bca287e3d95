/*
 * Contract with two async steps: decide whether compression is needed for a context, then carry
 * out compression for a request.
 */
namespace GarneTo.Api.Core.Agent.Compression;

public interface IContextCompressionCoordinator
{
    Task<CompressionDecision> EvaluateAsync(
        CompressionEvaluationContext context,
        CancellationToken cancellationToken = default);

    Task<CompressionResult> CompressAsync(
        CompressionRequest request,
        CancellationToken cancellationToken = default);
}
