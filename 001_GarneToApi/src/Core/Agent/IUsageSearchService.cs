/*
 * Runs one usage search query synchronously and returns a UsageSearchResult.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IUsageSearchService
{
    UsageSearchResult Search(UsageSearchQuery query);
}
