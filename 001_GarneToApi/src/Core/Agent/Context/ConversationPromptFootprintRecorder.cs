using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Remembers what conversations have cost, so the next turn can be checked
/// against it.
/// </summary>
/// <remarks>
/// Keeps the single most demanding prompt seen per conversation rather than
/// an average. An average understates the turn that fails - "usually
/// 40 000 tokens of a 480 000 window" is no comfort during the 210 000-token
/// turn.
///
/// When given a directory the latest measured window also survives a restart, so the turn
/// right after it still has a reading to size from.
/// </remarks>
public sealed class ConversationPromptFootprintRecorder : IConversationPromptFootprintRecorder
{
    /// <summary>
    /// Null when the constructor got no usable directory; every disk path checks this and falls
    /// back to memory only.
    /// </summary>
    private readonly string? _windowDirectory;
    private readonly ConcurrentDictionary<string, ConversationPromptFootprint> _peaks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ContextWindowReading> _windows =
        new(StringComparer.OrdinalIgnoreCase);

    // windowDirectory null keeps the readings in memory only.
    public ConversationPromptFootprintRecorder(string? windowDirectory = null)
    {
        _windowDirectory = string.IsNullOrWhiteSpace(windowDirectory) ? null : windowDirectory;
    }

    public void RecordWindow(string conversationId, ContextWindowReading reading)
    {
        // Non-positive readings are dropped, so a stored reading always has positive used and
        // window counts.
        if (string.IsNullOrWhiteSpace(conversationId) || reading.UsedTokens <= 0 || reading.WindowTokens <= 0)
        {
            return;
        }

        // The key is trimmed everywhere, and both maps ignore case, so " Abc" and "abc" share one
        // entry.
        _windows[conversationId.Trim()] = reading;
        // Memory is updated before disk, so a failed write still leaves this process with the
        // reading.
        Save(conversationId.Trim(), reading);
    }

    public ContextWindowReading LatestWindow(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return null;
        }

        var key = conversationId.Trim();
        if (_windows.TryGetValue(key, out var reading))
        {
            return reading;
        }

        // A miss in memory falls through to disk, which is how a reading survives a restart.
        var persisted = Load(key);
        if (persisted is not null)
        {
            // Cached so later lookups skip the file; a missing or unreadable file is not cached
            // and is tried again next time.
            _windows[key] = persisted;
        }
        return persisted;
    }

    private string? WindowFile(string key)
    {
        if (_windowDirectory is null)
        {
            return null;
        }
        // Fixed-length filename: raw conversation ids can be close to the filesystem's name
        // length limit, too long for any suffix (".tmp" included). The content stays in the file.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_windowDirectory, name + ".json");
    }

    // Written to a temp file first, then moved over the target.
    private void Save(string key, ContextWindowReading reading)
    {
        var file = WindowFile(key);
        if (file is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_windowDirectory!);
            // Writing beside the target and then moving it means a reader sees either the old file
            // or the whole new one, never a half-written file.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(reading));
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fall back to memory: the ledger is an advisory cache, never a turn's load-bearing state.
        }
    }

    private ContextWindowReading Load(string key)
    {
        var file = WindowFile(key);
        if (file is null || !File.Exists(file))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<ContextWindowReading>(File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable file reads as no reading, the same as a conversation never
            // measured.
            return null;
        }
    }

    public void Record(string conversationId, int promptTokens, int modelContextWindowTokens)
    {
        if (string.IsNullOrWhiteSpace(conversationId)
            || promptTokens <= 0
            || modelContextWindowTokens <= 0)
        {
            return;
        }

        var candidate = new ConversationPromptFootprint(promptTokens, modelContextWindowTokens);

        // Keeps whichever prompt takes the larger share of its window. For example, 150 of 16 384
        // (about 0.9%) replaces 812 of 1 000 000 (about 0.08%).
        _peaks.AddOrUpdate(
            conversationId.Trim(),
            candidate,
            (_, existing) => Share(candidate) > Share(existing) ? candidate : existing);
    }

    public ConversationPromptFootprint? Peak(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return null;
        }

        return _peaks.TryGetValue(conversationId.Trim(), out var footprint)
            ? footprint
            : null;
    }

    public void Delete(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        _peaks.TryRemove(conversationId.Trim(), out _);
        // Only memory is cleared; a saved window file stays on disk and LatestWindow can load it
        // again.
        _windows.TryRemove(conversationId.Trim(), out _);
    }

    // Compared as a share, not as a raw count: "812 of 1 000 000" is a lighter turn than
    // "150 of 16 384", and only the share predicts which one the next turn can absorb.
    private static double Share(ConversationPromptFootprint footprint)
        => footprint.ModelContextWindowTokens > 0
            ? (double)footprint.PromptTokens / footprint.ModelContextWindowTokens
            : 0d;
}

public sealed class NullConversationPromptFootprintRecorder : IConversationPromptFootprintRecorder
{
    public static readonly NullConversationPromptFootprintRecorder Instance = new();

    public void Record(string conversationId, int promptTokens, int modelContextWindowTokens)
    {
    }

    public ConversationPromptFootprint? Peak(string conversationId) => null;

    public void RecordWindow(string conversationId, ContextWindowReading reading)
    {
    }

    public ContextWindowReading LatestWindow(string conversationId) => null;

    public void Delete(string conversationId)
    {
    }
}
