/*
 * Builds an investigation checkpoint record from a compression checkpoint build request,
 * synchronously.
 */
using GarneTo.Api.Core.Agent.Checkpoints;

namespace GarneTo.Api.Core.Agent.Compression;

public interface ICompressionCheckpointBuilder
{
    InvestigationCheckpointRecord Build(CompressionCheckpointBuildRequest request);
}
