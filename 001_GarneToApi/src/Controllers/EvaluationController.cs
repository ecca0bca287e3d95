/*
 * Exposes agent evaluation operations under api/agent/evaluations. Each action hands its request
 * body or query value straight to one injected service and returns that service's result as 200.
 * The controller keeps no shared state beyond the five services stored by the constructor.
 * Failures are sent as 400 with an AgentResponse whose Type is "error" and Diff is null. Run
 * checks its input itself, while the other actions wrap the service call and turn any thrown
 * exception into that body, using the exception's message.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Controllers;

/// <summary>
/// [ApiController] makes the framework reject a body that fails model binding with its own
/// automatic 400 before any action here runs, so those responses do not use the AgentResponse
/// shape.
/// </summary>
[ApiController]
[Route("api/agent/evaluations")]
public sealed class EvaluationController : ControllerBase
{
    /// <summary>
    /// Backs both Run and RunCorpus; each of the other four services backs exactly one action.
    /// </summary>
    private readonly IEvaluationRunner _evaluationRunner;
    private readonly IGoldenTaskCorpusLoader _corpusLoader;
    private readonly IReleaseReadinessGateService _releaseGateService;
    private readonly IBenchmarkRunner _benchmarkRunner;
    private readonly IComparativeAnalysisService _comparativeAnalysisService;

    public EvaluationController(
        IEvaluationRunner evaluationRunner,
        IGoldenTaskCorpusLoader corpusLoader,
        IReleaseReadinessGateService releaseGateService,
        IBenchmarkRunner benchmarkRunner,
        IComparativeAnalysisService comparativeAnalysisService)
    {
        _evaluationRunner = evaluationRunner;
        _corpusLoader = corpusLoader;
        _releaseGateService = releaseGateService;
        _benchmarkRunner = benchmarkRunner;
        _comparativeAnalysisService = comparativeAnalysisService;
    }

    [HttpPost("run")]
    [ProducesResponseType(typeof(AgentEvaluationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentEvaluationResponse>> Run([FromBody] AgentEvaluationRequest request, CancellationToken cancellationToken)
    {
        // Only an empty scenario list is refused here: a request with zero scenarios never reaches
        // the runner and gets the fixed message below.
        if (request.Scenarios.Count == 0)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = "At least one evaluation scenario is required.",
                Diff = null,
            });
        }

        // This call has no try/catch, so an exception from the runner is not converted into an
        // AgentResponse body the way the other actions do it.
        var result = await _evaluationRunner.RunAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("corpus")]
    [ProducesResponseType(typeof(GoldenTaskCorpusDocument), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<GoldenTaskCorpusDocument>> GetCorpus([FromQuery] string? path, CancellationToken cancellationToken)
    {
        // Any exception from the loader, cancellation included, becomes a 400 whose Content is the
        // exception's Message. The path value is passed on as given, and is null when the query
        // omits it.
        try
        {
            var corpus = await _corpusLoader.LoadAsync(path, cancellationToken);

            return Ok(corpus);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }

    [HttpPost("corpus/run")]
    [ProducesResponseType(typeof(AgentEvaluationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentEvaluationResponse>> RunCorpus([FromBody] GoldenTaskCorpusRunRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Returns the same response type as Run, but the corpus request is passed through
            // without the scenario-count check that Run applies.
            var result = await _evaluationRunner.RunCorpusAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }

    [HttpPost("release-gate")]
    [ProducesResponseType(typeof(ReleaseReadinessDecision), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ReleaseReadinessDecision>> EvaluateReleaseReadiness([FromBody] ReleaseReadinessRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The decision is returned as 200 whatever it contains, so a negative readiness
            // decision is still a successful HTTP response; only a thrown exception yields 400.
            var decision = await _releaseGateService.EvaluateAsync(request, cancellationToken);
            return Ok(decision);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }

    [HttpPost("benchmark/run")]
    [ProducesResponseType(typeof(BenchmarkRunResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<BenchmarkRunResponse>> RunBenchmark([FromBody] BenchmarkRunRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _benchmarkRunner.RunAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }

    [HttpPost("benchmark/comparative-analysis")]
    [ProducesResponseType(typeof(ComparativeAnalysisResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ComparativeAnalysisResponse>> AnalyzeBenchmarkComparative([FromBody] ComparativeAnalysisRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The controller does not feed a benchmark result into AnalyzeAsync, so the request
            // body alone must carry what the analysis needs.
            var result = await _comparativeAnalysisService.AnalyzeAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new AgentResponse
            {
                Type = "error",
                Content = ex.Message,
                Diff = null,
            });
        }
    }
}
