/*
 * Exposes two worker-only POST endpoints for cursor edits and inline suggestions. Each rejects
 * blank file content with a 400 ProblemDetails and otherwise returns the matching service's result
 * as a 200.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GarneTo.Api.Controllers.Worker;

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/editing")]
public sealed class WorkerEditingController : ControllerBase
{
    private readonly ICursorEditService cursorEdits;
    private readonly IInlineSuggestionService inlineSuggestions;

    public WorkerEditingController(
        ICursorEditService cursorEdits,
        IInlineSuggestionService inlineSuggestions)
    {
        this.cursorEdits = cursorEdits;
        this.inlineSuggestions = inlineSuggestions;
    }

    [HttpPost("cursor")]
    public async Task<ActionResult<CursorEditResponse>> Cursor(CursorEditRequest request, CancellationToken cancellationToken)
    {
        // The check runs before the service is called, so EditAsync never sees blank content.
        if (string.IsNullOrWhiteSpace(request.FileContent))
            return BadRequest(new ProblemDetails { Title = "Invalid cursor edit", Detail = "fileContent is required." });
        return Ok(await cursorEdits.EditAsync(request, cancellationToken));
    }

    [HttpPost("inline")]
    public async Task<ActionResult<InlineSuggestionResponse>> Inline(InlineSuggestionRequest request, CancellationToken cancellationToken)
    {
        // Same rule as Cursor; only the title differs, so clients can tell which endpoint refused
        // the request.
        if (string.IsNullOrWhiteSpace(request.FileContent))
            return BadRequest(new ProblemDetails { Title = "Invalid inline edit", Detail = "fileContent is required." });
        return Ok(await inlineSuggestions.SuggestAsync(request, cancellationToken));
    }
}
