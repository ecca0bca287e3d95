/*
 * Builds a test impact summary from a list of changed files.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ITestDiscoveryService
{
    TestImpactSummary Discover(IReadOnlyList<string> changedFiles);
}
