/*
 * Exposes the repository index. A GET returns the index service's current snapshot, and POST
 * discover passes a prompt and a result limit to the file discovery service. Each action logs when
 * it starts and finishes, and only discovery validates its input.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Controllers;

[ApiController]
[Route("api/repository-index")]
public sealed class RepositoryIndexController : ControllerBase
{
    private readonly IFileDiscoveryService _fileDiscoveryService;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly ILogger<RepositoryIndexController> _logger;

    public RepositoryIndexController(
        IRepositoryIndexService repositoryIndexService,
        IFileDiscoveryService fileDiscoveryService,
        ILogger<RepositoryIndexController> logger)
    {
        _repositoryIndexService = repositoryIndexService;
        _fileDiscoveryService = fileDiscoveryService;
        _logger = logger;
        // Controllers are created per request by default, so this line logs for every request
        // routed here, not once at startup.
        _logger.LogInformation("RepositoryIndexController initialized.");
    }

    [HttpGet]
    [ProducesResponseType(typeof(RepositoryIndexSnapshot), StatusCodes.Status200OK)]
    public ActionResult<RepositoryIndexSnapshot> Get()
    {
        _logger.LogInformation("Get action started: Repository index snapshot requested.");
        var snapshot = _repositoryIndexService.GetSnapshot();
        _logger.LogInformation("Get action completed: Returning repository index snapshot.");
        return Ok(snapshot);
    }

    [HttpPost("discover")]
    [ProducesResponseType(typeof(FileDiscoveryResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<FileDiscoveryResponse> Discover([FromBody] FileDiscoveryRequest request)
    {
        // MaxResults is logged before validation and passed to the service unchecked, so any limit
        // on its range is up to Discover.
        _logger.LogInformation(
            "Discover action started: Repository file discovery requested. maxResults={MaxResults}",
            request.MaxResults);

        // Null, empty and whitespace-only prompts all get 400; for example, a prompt of three
        // spaces is rejected before discovery runs.
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            _logger.LogWarning("Discover action rejected: Repository file discovery rejected because prompt was empty.");
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "prompt is required.",
                Diff = null,
            });
        }

        var result = _fileDiscoveryService.Discover(request.Prompt, request.MaxResults);
        // The logged count is the number of files actually returned, which can differ from
        // MaxResults.
        _logger.LogInformation(
            "Discover action completed: Repository file discovery completed. matches={MatchCount}",
            result.Files.Count);
        return Ok(result);
    }
}
