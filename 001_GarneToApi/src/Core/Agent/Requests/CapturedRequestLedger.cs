using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Requests;

/// <summary>
/// One thing the operator asked for, recorded the moment the turn began: the request stays
/// an open obligation until it is marked done, failed, or cancelled. The ledger lives in the
/// workspace (<c>.garneto/</c>) so the obligation outlives the chat session that made it.
/// </summary>
public sealed record CapturedRequest
{
    public string Id { get; init; } = Guid.NewGuid().ToString("n")[..8];

    public string SessionId { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public CapturedRequestKind Kind { get; init; }

    public CapturedRequestState State { get; init; }

    public string? Outcome { get; init; }

    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? ResolvedAt { get; init; }
}

/// <summary>
/// The persistent, workspace-scoped home of captured requests. Every operation is
/// best-effort — a ledger that cannot be read or written degrades to "no obligations
/// recorded". Open entries are always kept; once more than <see cref="MaxRetained"/>
/// entries exist, the oldest resolved ones are dropped.
/// </summary>
public sealed class CapturedRequestLedger : ICapturedRequestLedger
{
    public const int MaxRetained = 200;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly Microsoft.Extensions.Logging.ILogger<CapturedRequestLedger>? _logger;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _locks =
        new(StringComparer.OrdinalIgnoreCase);

    public CapturedRequestLedger(Microsoft.Extensions.Logging.ILogger<CapturedRequestLedger>? logger = null)
    {
        _logger = logger;
    }

    public CapturedRequest Capture(string workspaceRoot, string sessionId, string text, CapturedRequestKind kind)
    {
        var trimmed = (text ?? string.Empty).Trim();
        var entry = new CapturedRequest
        {
            SessionId = sessionId ?? string.Empty,
            Text = trimmed,
            Kind = kind
        };

        // With no workspace or no text, the entry is returned unsaved, so its id will not be found
        // by a later Resolve.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(trimmed))
        {
            return entry;
        }

        Mutate(workspaceRoot, entries =>
        {
            // An identical request already open in the same session converges on one obligation.
            var duplicate = entries.FirstOrDefault(existing =>
                existing.State == CapturedRequestState.Open
                && string.Equals(existing.SessionId, entry.SessionId, StringComparison.Ordinal)
                && string.Equals(existing.Text, entry.Text, StringComparison.OrdinalIgnoreCase));

            // On a duplicate, the existing entry is returned and logged in place of the fresh one,
            // so its id resolves the obligation.
            if (duplicate is null)
            {
                entries.Add(entry);
            }
            else
            {
                entry = duplicate;
            }

            return entries;
        });

        _logger?.LogInformation(
            "Captured a user request. id={Id} kind={Kind} sessionId={SessionId} text={Text}",
            entry.Id,
            kind,
            entry.SessionId,
            Trim(entry.Text));

        return entry;
    }

    public IReadOnlyList<CapturedRequest> Open(string workspaceRoot, string? sessionId = null)
    {
        // A blank session id lists open requests across every session.
        return Read(workspaceRoot)
            .Where(entry => entry.State == CapturedRequestState.Open)
            .Where(entry => string.IsNullOrWhiteSpace(sessionId)
                            || string.Equals(entry.SessionId, sessionId, StringComparison.Ordinal))
            .OrderBy(entry => entry.CapturedAt)
            .ToArray();
    }

    public IReadOnlyList<CapturedRequest> All(string workspaceRoot)
    {
        return Read(workspaceRoot).OrderByDescending(entry => entry.CapturedAt).ToArray();
    }

    public void Resolve(string workspaceRoot, string id, CapturedRequestState state, string? note)
    {
        // A blank id returns before any read or write; an unknown id leaves the file unchanged but
        // it is still rewritten and the resolve is still logged.
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        Mutate(workspaceRoot, entries =>
        {
            var index = entries.FindIndex(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return entries;
            }

            entries[index] = entries[index] with
            {
                State = state,
                Outcome = string.IsNullOrWhiteSpace(note) ? entries[index].Outcome : note.Trim(),
                ResolvedAt = DateTimeOffset.UtcNow
            };
            return entries;
        });

        _logger?.LogInformation(
            "Resolved a captured request. id={Id} state={State} note={Note}",
            id,
            state,
            Trim(note ?? ""));
    }

    private List<CapturedRequest> Read(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return new();
        }

        try
        {
            // An unreadable or corrupt file reads as an empty list here; Mutate leaves such a file
            // untouched.
            return ReadStrict(workspaceRoot);
        }
        catch (Exception error)
        {
            _logger?.LogWarning(error, "Captured request ledger could not be read.");
            return new();
        }
    }

    private void Mutate(string workspaceRoot, Func<List<CapturedRequest>, List<CapturedRequest>> change)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        // Requests can be captured concurrently, and the file is read whole and rewritten
        // whole — serialise per workspace or two captures lose one of two entries.
        var mark = _locks.GetOrAdd(Path.GetFullPath(workspaceRoot), _ => new object());
        lock (mark)
        {
            try
            {
                var entries = change(ReadStrict(workspaceRoot));

                // Pruning only starts above 200 entries. Open entries are never dropped, so with
                // 205 open entries all 205 stay and no resolved ones are kept.
                if (entries.Count > MaxRetained)
                {
                    var keep = entries.Where(entry => entry.State == CapturedRequestState.Open).ToList();
                    keep.AddRange(entries
                        .Where(entry => entry.State != CapturedRequestState.Open)
                        .OrderByDescending(entry => entry.ResolvedAt ?? entry.CapturedAt)
                        .Take(Math.Max(0, MaxRetained - keep.Count)));
                    entries = keep;
                }

                var path = PathFor(workspaceRoot);
                // Creates the .garneto directory on first write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(entries, Json));
            }
            catch (Exception error)
            {
                _logger?.LogWarning(error, "Captured request ledger could not be written.");
            }
        }
    }

    private static List<CapturedRequest> ReadStrict(string workspaceRoot)
    {
        var path = PathFor(workspaceRoot);
        if (!File.Exists(path))
        {
            return new();
        }

        return JsonSerializer.Deserialize<List<CapturedRequest>>(File.ReadAllText(path), Json) ?? new();
    }

    internal static string PathFor(string workspaceRoot)
    {
        return Path.Combine(Path.GetFullPath(workspaceRoot), ".garneto", "captured-requests.json");
    }

    private static string Trim(string value)
    {
        // Log text is cut to 100 characters, with an ellipsis added when cut.
        return value.Length <= 100 ? value : value[..100] + "…";
    }
}
