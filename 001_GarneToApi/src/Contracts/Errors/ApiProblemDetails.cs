/*
 * Adds a required error code and request id, plus an optional run id, to ProblemDetails error
 * bodies.
 */
using Microsoft.AspNetCore.Mvc;

namespace GarneTo.Api.Contracts.Errors;

public sealed class ApiProblemDetails : ProblemDetails
{
    public required string ErrorCode { get; init; }

    public required string RequestId { get; init; }

    public string? RunId { get; init; }
}
