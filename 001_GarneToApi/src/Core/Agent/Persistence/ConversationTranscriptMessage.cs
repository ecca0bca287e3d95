/*
 * Carries one transcript message as a role string paired with its content text.
 */
namespace GarneTo.Api.Core.Agent.Persistence;

public sealed record ConversationTranscriptMessage(string Role, string Content);
