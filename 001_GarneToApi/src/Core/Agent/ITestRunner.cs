/*
 * Runs tests asynchronously for a list of changed files and returns a TestSummary.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ITestRunner
{
    Task<TestSummary> RunAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default);
}
