/*
 * Validates a list of changed files asynchronously and returns a ValidationSummary, the same
 * signature shape as IValidationRunner.RunAsync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IValidationLoopService
{
    Task<ValidationSummary> ValidateAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default);
}
