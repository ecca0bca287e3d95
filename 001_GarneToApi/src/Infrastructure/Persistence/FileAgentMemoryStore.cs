/*
 * Holds every fact in memory after the first call reads the file, and rewrites the whole file
 * after each change. All public methods take the same lock and load through Facts() before
 * anything else, and each change then calls Write(), so Write always finds the map filled. A
 * reader of the file sees either the old or the new content, because each write goes to a
 * temporary file that is then moved over the target.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Memory;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Keeps the agent's memory facts in one JSON file (AgentMemory:Path, else agent-memory.json in
/// the worker's data folder), one fact per key. An unreadable file is logged and starts empty.
/// </summary>
public sealed class FileAgentMemoryStore : IAgentMemoryStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<FileAgentMemoryStore> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first call; after that the file is not read again, so later edits made to it
    /// from outside this instance are not seen.
    /// </summary>
    private Dictionary<string, AgentMemoryFact>? _facts;

    public FileAgentMemoryStore(IConfiguration configuration, ILogger<FileAgentMemoryStore> logger)
    {
        _path = configuration["AgentMemory:Path"] is { Length: > 0 } path
            ? path
            : Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "agent-memory.json");
        _logger = logger;
    }

    public IReadOnlyList<AgentMemoryFact> LoadAll()
    {
        lock (_gate)
        {
            return Facts().Values.ToArray();
        }
    }

    public void Save(AgentMemoryFact fact)
    {
        lock (_gate)
        {
            // A fact whose key is already stored replaces the old one.
            Facts()[fact.Key] = fact;
            Write();
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            // Nothing is written when the key was not there.
            if (Facts().Remove(key))
            {
                Write();
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            Facts().Clear();
            Write();
        }
    }

    private Dictionary<string, AgentMemoryFact> Facts()
    {
        if (_facts is not null)
        {
            return _facts;
        }

        _facts = new Dictionary<string, AgentMemoryFact>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(_path))
            {
                // A key listed twice in the file keeps its later entry.
                foreach (var fact in JsonSerializer.Deserialize<List<AgentMemoryFact>>(File.ReadAllText(_path), Json) ?? [])
                {
                    _facts[fact.Key] = fact;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Agent memory file {Path} could not be read; starting with no facts.", _path);
        }

        return _facts;
    }

    private void Write()
    {
        // Creates the parent folder from the full path, so a relative AgentMemory:Path also works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_facts!.Values, Json));
        File.Move(temporary, _path, overwrite: true);
    }
}
