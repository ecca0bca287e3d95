/*
 * Gives HTTP access to pilot mode: reading a session snapshot by id, recording a feedback entry,
 * and exporting. Each is delegated to the one injected pilot mode service. GetSession maps a null
 * snapshot to 404, while the feedback and export actions turn any exception into a 400 carrying
 * the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Controllers;

[ApiController]
[Route("api/agent/pilot")]
public sealed class PilotModeController : ControllerBase
{
    private readonly IPilotModeService _pilotModeService;

    public PilotModeController(IPilotModeService pilotModeService)
    {
        _pilotModeService = pilotModeService;
    }

    [HttpGet("sessions/{sessionId}")]
    [ProducesResponseType(typeof(PilotSessionSnapshot), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status404NotFound)]
    public ActionResult<PilotSessionSnapshot> GetSession([FromRoute] string sessionId)
    {
        var snapshot = _pilotModeService.GetSession(sessionId);
        // Every null from GetSession produces this single 404. The message names both an unknown
        // session and disabled pilot mode, and the controller cannot tell which one applied.
        if (snapshot is null)
        {
            return NotFound(new AgentResponse
            {
                Type = "error",
                Content = "Pilot session was not found or pilot mode is disabled.",
                Diff = null,
            });
        }

        return Ok(snapshot);
    }

    [HttpPost("feedback")]
    [ProducesResponseType(typeof(PilotFeedbackEntry), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<PilotFeedbackEntry> SubmitFeedback([FromBody] PilotFeedbackRequest request)
    {
        try
        {
            // The 200 body is the entry returned by RecordFeedback, not the submitted request.
            var feedback = _pilotModeService.RecordFeedback(request);
            return Ok(feedback);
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

    [HttpPost("export")]
    [ProducesResponseType(typeof(PilotExportResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(AgentResponse), StatusCodes.Status400BadRequest)]
    public ActionResult<PilotExportResponse> Export([FromBody] PilotExportRequest request)
    {
        try
        {
            // Export is synchronous and takes no cancellation token, so a long export cannot be
            // cancelled through this action.
            var response = _pilotModeService.Export(request);
            return Ok(response);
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
