/*
 * Answers every retrieval request with a result that sets only Query, taken from the request
 * objective.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullCodebaseRetrievalService : ICodebaseRetrievalService
{
    public static readonly NullCodebaseRetrievalService Instance = new();

    /// <summary>
    /// The constructor is private, so the static Instance is the only object of this type.
    /// </summary>
    private NullCodebaseRetrievalService()
    {
    }

    public CodebaseRetrievalResult Retrieve(CodebaseRetrievalRequest request)
    {
        return new CodebaseRetrievalResult
        {
            Query = request.Objective
        };
    }
}
