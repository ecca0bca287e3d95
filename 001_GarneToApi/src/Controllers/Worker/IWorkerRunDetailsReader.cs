using Microsoft.Extensions.Configuration;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Reads the details of one worker run.
/// </summary>
public interface IWorkerRunDetailsReader
{
    /// <summary>
    /// This is synchronous and takes no cancellation token, unlike the run history List.
    /// </summary>
    WorkerRunDetailsResponse Read(WorkerRunSummary run);
}
