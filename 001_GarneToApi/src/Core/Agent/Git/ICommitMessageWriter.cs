/*
 * Asynchronously writes commit message text from the objective, the list of changed files and the
 * diff.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Git;

public interface ICommitMessageWriter
{
    Task<string> WriteAsync(
        string objective,
        IReadOnlyList<string> files,
        string diff,
        CancellationToken cancellationToken = default);
}
