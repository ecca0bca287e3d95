/*
 * Runs validation over changed files asynchronously and returns the same ValidationSummary type as
 * IValidationLoopService.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IValidationRunner
{
    Task<ValidationSummary> RunAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default);
}
