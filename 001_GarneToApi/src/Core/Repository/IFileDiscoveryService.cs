/*
 * Discovers files relevant to a prompt; maxResults is optional and nullable.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

public interface IFileDiscoveryService
{
    FileDiscoveryResponse Discover(string prompt, int? maxResults = null);
}
