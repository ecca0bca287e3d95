using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Observations and prompt blocks are written camel-cased, and without escaping quotes or
    /// non-ASCII text, so the model reads them as the workspace wrote them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Every tool name ExecuteToolAsync dispatches.</summary>
    private static readonly IReadOnlySet<string> SupportedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "list_files", "search_files", "read_file", "get_file_summary", "get_symbols", "find_route_handler",
        "find_declaration", "find_references", "recall_conversation", "query_data", "powershell_command",
        "start_background_command", "read_background_output", "wait_for_background_output",
        "list_background_commands", "stop_background_command", "write_harness_file", "web_search", "web_fetch",
        "mcp_list_tools", "mcp_call_tool", "analyze_image", "generate_image", "write_file", "edit_file", "append_file",
    };

    /// <summary>Line starts that mark a declaration in the common languages, for file outlines.</summary>
    private static readonly string[] DeclarationPrefixes =
    [
        "class ", "interface ", "struct ", "record ", "enum ", "namespace ", "function ", "export ", "def ",
        "async def ", "func ", "fn ", "pub ", "impl ", "type ", "const ", "module ", "package ", "abstract ", "sealed ",
    ];

    /// <summary>The trimmed string value of a property, or null when it is missing, not a string or blank.</summary>
    private static string? GetOptionalString(JsonElement input, string propertyName)
        => input.ValueKind == JsonValueKind.Object
           && input.TryGetProperty(propertyName, out var value)
           && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    /// <summary>
    /// The attempt a failed file tool reports: the call's canonical arguments, the path asked for
    /// and the workspace-relative target it resolved to, so a retry at the same target can be told apart.
    /// </summary>
    private static InvestigationToolAttempt BuildFileToolAttempt(
        string toolName,
        JsonElement arguments,
        string workspaceRoot,
        InvestigationToolFailureKind failureKind,
        string? resolvedPath)
        => new(
            toolName,
            arguments.ValueKind == JsonValueKind.Undefined ? "{}" : CanonicalizeJson(arguments),
            GetOptionalString(arguments, "path"),
            string.IsNullOrWhiteSpace(resolvedPath) ? null : NormalizePath(ToRelativePath(workspaceRoot, resolvedPath)),
            failureKind);

    /// <summary>The vision route for this request's provider choice, decided before any image is read.</summary>
    private GarneTo.Api.Core.Agent.Vision.VisionRoute ResolveVisionRoute(LlmInvestigationRequest request)
        => _attachedImageReader.ResolveRoute(request.UseOwnKey, request.ProviderId);

    /// <summary>
    /// Cuts what a command printed: the last MaxSummarizedStdoutChars of stdout and the last
    /// MaxSummarizedStderrChars of stderr stay; everything else in the observation is kept.
    /// </summary>
    private static string SummarizeObservation(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation) || observation[0] != '{' || observation.Length <= MaxSummarizedStdoutChars)
            return observation;
        try
        {
            if (JsonNode.Parse(observation) is not JsonObject root || root["output"] is not JsonObject output)
                return observation;
            var changed = false;
            foreach (var (key, limit) in new[] { ("stdout", MaxSummarizedStdoutChars), ("stderr", MaxSummarizedStderrChars), ("capturedOutput", MaxSummarizedStdoutChars) })
            {
                if (output[key] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > limit)
                {
                    output[key] = "[... " + (text.Length - limit) + " earlier characters left out]\n" + text[^limit..];
                    changed = true;
                }
            }
            return changed ? root.ToJsonString(JsonOptions) : observation;
        }
        catch (JsonException)
        {
            return observation;
        }
    }

    /// <summary>
    /// Keeps the newest observations that fit the observation budget; the older ones are folded
    /// into one summary line at the front. The newest MaxObservations are always kept whole.
    /// </summary>
    private static IReadOnlyList<string> ApplyObservationBudget(IReadOnlyList<string> observations, TaskType taskType)
    {
        var budgetTokens = MinInvestigationObservationBudgetTokens;
        var kept = new List<BudgetedObservation>();
        var used = 0;
        for (var index = observations.Count - 1; index >= 0; index--)
        {
            var tokens = TokenEstimator.Estimate(observations[index]);
            if (kept.Count >= MaxObservations && used + tokens > budgetTokens)
                break;
            kept.Add(new BudgetedObservation(index, observations[index], tokens));
            used += tokens;
        }

        var firstKept = kept.Count == 0 ? observations.Count : kept[^1].Index;
        var result = new List<string>(kept.Count + 1);
        if (firstKept > 0)
            result.Add(SummarizeOlderObservations(observations.Take(firstKept).ToArray()));
        result.AddRange(kept.OrderBy(item => item.Index).Select(item => item.Content));
        return result;
    }

    /// <summary>The top-level folders (or the root, for files at the top) the given relative paths sit under.</summary>
    private static IReadOnlySet<string> TopLevelAreasOf(IEnumerable<string> relativePaths)
        => relativePaths
            .Select(NormalizePath)
            .Where(path => path.Length > 0)
            .Select(path => path.Contains('/') ? path[..path.IndexOf('/')] : ".")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The workspace's own top-level folders: hidden folders and build or dependency output left out.</summary>
    private static IReadOnlyList<string> WorkspaceAreas(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return Array.Empty<string>();
        try
        {
            return Directory.EnumerateDirectories(workspaceRoot)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => !name.StartsWith('.') && !NonSourceAreas.Contains(name))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static readonly HashSet<string> NonSourceAreas = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", "target", "vendor", "venv", "__pycache__", "coverage",
    };

    private static bool WorkspaceHasSeveralAreas(string workspaceRoot) => WorkspaceAreas(workspaceRoot).Count > 1;
}
