/*
 * Issue tracker adapter with a ProviderName; CanHandle answers for a given IssueReference, and the
 * async members fetch a ticket, post a comment and set a status string.
 */
namespace GarneTo.Api.Integrations.Issues;

public interface IIssueProvider
{
    string ProviderName { get; }

    bool CanHandle(IssueReference reference);

    Task<IssueTicket> GetIssueAsync(IssueReference reference, CancellationToken cancellationToken = default);

    Task PostCommentAsync(IssueReference reference, string message, CancellationToken cancellationToken = default);

    Task UpdateStatusAsync(IssueReference reference, string status, CancellationToken cancellationToken = default);
}
