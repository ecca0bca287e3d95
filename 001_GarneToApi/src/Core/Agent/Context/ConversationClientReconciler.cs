using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Stores each entry the client holds that the conversation log lacks, as a
/// <see cref="ConversationEntryKind.ClientEntry"/> carrying the client's id, kind, time and
/// metadata. An entry is known by its client id, or without one by its role, time and text, so
/// sending the same transcript again stores nothing new.
/// </summary>
public sealed class ConversationClientReconciler : IConversationClientReconciler
{
    private readonly IConversationLog _log;

    public ConversationClientReconciler(IConversationLog log)
    {
        _log = log;
    }

    public void Reconcile(
        string conversationKey,
        IReadOnlyList<ConversationClientEntry> clientEntries,
        string? sessionId = null,
        string? workspaceRoot = null,
        string? title = null)
    {
        if (string.IsNullOrWhiteSpace(conversationKey))
        {
            return;
        }

        foreach (var entry in clientEntries.Where(entry => !string.IsNullOrWhiteSpace(entry.Content)))
        {
            var identity = entry.Id ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{entry.Role}\n{entry.At}\n{entry.Content}")))[..32];
            _log.Append(new ConversationEntryDraft(
                conversationKey,
                ConversationEntryKind.ClientEntry,
                entry.Role,
                entry.Content,
                IdempotencyKey: "client:" + identity,
                Payload: JsonSerializer.SerializeToElement(new { id = entry.Id, kind = entry.Kind, at = entry.At, metadata = entry.Metadata }),
                SessionId: sessionId,
                WorkspaceRoot: workspaceRoot,
                Title: title));
        }
    }
}
