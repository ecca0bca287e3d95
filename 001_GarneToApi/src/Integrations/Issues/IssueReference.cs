namespace GarneTo.Api.Integrations.Issues;

/// <summary>An issue on a tracker: the provider's name, the project and the issue's id there.</summary>
public sealed record IssueReference(string Provider, string Project, string IssueId);

public sealed record IssueTicket(IssueReference Reference, string Title, string Body, string Status, string? Url = null);
