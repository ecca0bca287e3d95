using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Data;
using GarneTo.Cloud.ModelGateway;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IInvestigationReadDispatcher, IContextProvider
{
    private static bool RecordReadWindow(
        ReadCoverage coverage,
        string file,
        string observation,
        JsonElement arguments,
        out int spanStart,
        out int spanEnd)
    {
        // Line numbers are 1-based; an offset below 1 in the arguments is raised to 1.
        var offset = Math.Max(1, GetInt(arguments, "offset", 1));
        int? end = null;
        try
        {
            using var document = JsonDocument.Parse(observation ?? string.Empty);
            if (document.RootElement.TryGetProperty("output", out var output)
                && output.TryGetProperty("offset", out var resolvedOffset)
                && output.TryGetProperty("returnedLines", out var returned)
                && resolvedOffset.ValueKind == JsonValueKind.Number
                && returned.ValueKind == JsonValueKind.Number
                && resolvedOffset.TryGetInt32(out var receivedOffset)
                && returned.TryGetInt32(out var returnedCount)
                && returnedCount > 0)
            {
                // The tool's resolved window wins over the requested one, so the recorded span
                // matches what was actually returned: offset 120 with 50 returned lines gives
                // 120-169.
                offset = Math.Max(1, receivedOffset);
                end = offset + returnedCount - 1;
            }
        }
        catch (JsonException)
        {
            // An unparseable observation falls back to the window the model asked for.
        }

        // When the observation gave no usable window, the span is the requested offset plus
        // "limit" lines (400 if absent, at least 1): offset 101 with no limit covers 101-500.
        end ??= offset + Math.Max(
            1,
            GetInt(arguments, "limit", DefaultReadFileLines)) - 1;
        spanStart = offset;
        spanEnd = end.Value;
        try
        {
            // The observation is parsed a second time because the file length is noted even when
            // the window itself came from the arguments.
            using var document = JsonDocument.Parse(observation ?? string.Empty);
            if (document.RootElement.TryGetProperty("output", out var output)
                && output.TryGetProperty("lineCount", out var total)
                && total.ValueKind == JsonValueKind.Number
                && total.TryGetInt32(out var count))
            {
                coverage.NoteFileLength(file, count);
            }
        }
        catch (JsonException)
        {
            // No output payload this shape: the file's length is simply unknown.
        }

        // True only when this window showed lines not already recorded for the file; the out span
        // is set either way.
        return coverage.RevealedNewLines(file, offset, end);
    }

    private async Task<string> DescribeDataTablesAsync(string workspaceRoot, CancellationToken cancellationToken)
    {
        // The table list is computed once per loop instance: an empty string marks "already tried,
        // nothing to say", so later calls return null without probing again.
        if (_dataTablesDescribed is not null)
        {
            return _dataTablesDescribed.Length == 0 ? null : _dataTablesDescribed;
        }

        // Set before probing so that a failure or an early return below still counts as tried and
        // is not repeated.
        _dataTablesDescribed = string.Empty;
        try
        {
            var (provider, connection) = WorkspaceDataSource.Discover(workspaceRoot);
            if (provider == DataProvider.Unknown || string.IsNullOrWhiteSpace(connection))
            {
                return null;
            }

            var tables = await WorkspaceDataProbe.ListTablesAsync(provider, connection, cancellationToken);
            // At most 30 table names are listed, joined with ", ".
            _dataTablesDescribed = tables.Count > 0
                ? string.Join(", ", tables.Take(30))
                // A provider the workspace is configured to use but that was not
                // reachable is worth saying: the model is about to search source
                // code for a question a query could answer.
                : $"UNREACHABLE:{provider}";
        }
        catch (Exception ex)
        {
            // A failed probe only costs the steer its table line; it is logged at debug level and
            // the investigation carries on.
            _logger.LogDebug(ex, "Workspace tables could not be listed for the investigation steer.");
        }

        // Null when nothing was found, so callers can leave the line out entirely.
        return string.IsNullOrEmpty(_dataTablesDescribed) ? null : _dataTablesDescribed;
    }

    /// <summary>
    /// Says what each steer gate saw and whether it fired.
    /// <para>
    /// A gate that decided not to fire and a gate that did not run at all look
    /// the same from the other events on this path, so each decision is logged.
    /// </para>
    /// </summary>
    private void LogSteerGate(LlmInvestigationRequest request, string gate, bool fired, string inputs)
    {
        _logger.LogInformation(
            "[STEERGATE] {Gate} fired={Fired} {Inputs} taskId={TaskId}",
            gate,
            fired,
            inputs,
            request.TaskId);
    }

    /// <summary>
    /// The assignments to a symbol, those in the candidate's own file first,
    /// then in line order.
    /// <para>
    /// Only references that assign the symbol are kept: a reference that does
    /// not assign it does not say what it holds.
    /// </para>
    /// </summary>
    internal static IReadOnlyList<string> AssignmentsNearestTheCandidate(
        IEnumerable<SymbolReferenceFinder.SymbolReference> references,
        string symbol,
        string candidatePath,
        int take)
    {
        // Paths are compared with forward slashes and case-insensitively, so a candidate given as
        // "src\A.cs" ranks references in "src/a.cs" first.
        var normalised = candidatePath?.Replace('\\', '/').Trim();
        return references
            .Where(reference => SymbolReferenceFinder.IsAssignmentTo(reference.Text, symbol))
            .OrderByDescending(reference =>
                !string.IsNullOrWhiteSpace(normalised)
                && string.Equals(
                    reference.RelativePath?.Replace('\\', '/').Trim(),
                    normalised,
                    StringComparison.OrdinalIgnoreCase))
            .ThenBy(reference => reference.Line)
            .Take(take)
            .Select(reference => $"{reference.RelativePath}:{reference.Line}")
            .ToArray();
    }

    /// <summary>
    /// Says where each name the candidate's values use is itself assigned.
    /// </summary>
    private string DescribeFirstHop(string workspaceRoot, CauseCandidate candidate)
    {
        // Without a candidate there is nothing to trace; null means no first-hop line.
        if (candidate is null)
        {
            return null;
        }

        var facts = new List<string>();
        foreach (var symbol in candidate.Values ?? Array.Empty<string>())
        {
            var resolved = ResolveSymbolFacts(workspaceRoot, symbol, candidate.Path);
            // At most three assignment sites per symbol, the candidate's own file first.
            var assignments = AssignmentsNearestTheCandidate(
                resolved.References,
                symbol,
                candidate.Path,
                3);
            // A symbol with no found assignment contributes nothing rather than a "not assigned"
            // claim.
            if (assignments.Count > 0)
            {
                facts.Add($"'{symbol}' is assigned at {string.Join(", ", assignments)}.");
            }
        }

        // All facts go on one line separated by spaces; null when no symbol had an assignment.
        return facts.Count == 0 ? null : string.Join(" ", facts);
    }

    /// <summary>
    /// What a candidate file says about its own words, for the first place the
    /// value was traced and none of it turned up.
    /// <para>
    /// The other evidence lines only answer questions the loop already asked
    /// with a tool call. This one is new information: a file's own vocabulary,
    /// readable for free because the file has already been read.
    /// </para>
    /// </summary>
    private static string DescribeVocabulary(string workspaceRoot, IReadOnlyList<string> matchedFiles)
    {
        // Only the first two matched files are looked at; the first one with a
        // vocabulary wins.
        foreach (var file in matchedFiles.Take(2))
        {
            try
            {
                // Workspace-relative paths use forward slashes and are converted to the platform
                // separator before combining.
                var absolutePath = Path.Combine(workspaceRoot, file.Replace('/', Path.DirectorySeparatorChar));
                // A matched file that no longer exists is skipped, and the next one is tried.
                if (!File.Exists(absolutePath))
                {
                    continue;
                }

                var vocabulary = WorkspaceVocabulary.Summarise(
                    file,
                    File.ReadAllText(absolutePath),
                    budget: 24);
                // A file that yields only whitespace does not stop the search; the next matched
                // file may still have a vocabulary.
                if (!string.IsNullOrWhiteSpace(vocabulary))
                {
                    return vocabulary;
                }
            }
            catch (IOException)
            {
                // Unreadable and binary files simply do not get a vocabulary line.
            }
        }

        return null;
    }

    /// <summary>
    /// Says what a resolved declaration's references mean as a pivot.
    /// <para>
    /// A corroborated symbol is held up as exact, an uncorroborated one as a
    /// candidate to confirm, and a data declaration is called a data
    /// declaration rather than reported as behaviour.
    /// </para>
    /// </summary>
    internal static string SymbolFactsSentence(
        string declarationPath,
        int startLine,
        int endLine,
        bool corroborated,
        bool isDataDeclaration,
        int writeCount,
        string vocabulary = null,
        IReadOnlyList<string> declaredAt = null)
    {
        // No single declaration path means the name was either declared nowhere or in several
        // places that could not be told apart.
        if (string.IsNullOrWhiteSpace(declarationPath))
        {
            // One name, several declaration sites, none corroborated: interface
            // and implementation, or overloads.
            if (declaredAt is { Count: > 1 })
            {
                return " Declared in "
                    + $"{declaredAt.Count} places: {string.Join(", ", declaredAt)} - one name, more than one "
                    + "declaration (an interface and its implementation, or overloads). Read the one the "
                    + "reported path actually calls.";
            }

            var none = string.IsNullOrWhiteSpace(vocabulary)
                ? " No declaration of that name — it may not be a symbol at all."
                // None of these files declares the name. The file's own
                // vocabulary says what its words are called instead.
                : " No declaration of that name, so it is probably not a symbol. "
                    + vocabulary
                    + " If the user's wording points at one of those, search that exact value.";
            // Every no-declaration message ends by saying the reference list is complete, so the
            // model does not search again for more.
            return none + " The reference list below is complete.";
        }

        var where = $"{declarationPath}:{startLine}-{endLine}";
        var identity = corroborated
            ? " Resolved exactly: declared at " + where + ". That span and the reference list are exact — "
                + "they do not need confirming by reading around them."
            : " A candidate declaration is at " + where + " — but this search matched no line in that file, "
                + "so it may be a different thing that shares the name. Confirm it belongs to what you are "
                + "investigating before building on it."
                + (string.IsNullOrWhiteSpace(vocabulary)
                    ? string.Empty
                    : " " + vocabulary
                        + " If the user's wording points at one of those, search that exact value.");

        // Behaviour declarations stop here; only value-holding declarations get the extra note
        // about where they are written.
        if (!isDataDeclaration)
        {
            return identity;
        }

        // With writes found, the model is pointed at them; with none, the message says an empty
        // search proves nothing.
        return identity + (writeCount > 0
            ? $" This declaration holds a VALUE, so where it is declared does not explain what it contains — "
                + $"it is assigned in {writeCount} place(s), listed under 'writes'. Start there."
            : " That declaration holds a VALUE rather than behaviour, and no assignment to it was found — but "
                + "that is a search that came back empty, not a proof: a value set through an object "
                + "initialiser, a mapper or a constructor need not look like an assignment. It says nothing "
                + "about the code you are reading, and rules nothing out.");
    }

    /// <summary>
    /// Extracts a symbol's facts from enrichment produced by
    /// <see cref="ResolveSymbolFacts"/>, or null if it has none.
    /// </summary>
    private static string DescribeSymbolFacts(object enrichment)
    {
        // The enrichment is read dynamically, so a missing member fails at run time rather than at
        // compile time.
        dynamic facts = enrichment;
        dynamic declaration = facts.target;
        if (declaration is null)
        {
            // Nothing declares it: only the places that mention it are passed on.
            return SymbolFactsSentence(
                null,
                0,
                0,
                false,
                false,
                0,
                (string)facts.vocabulary,
                (string[])facts.declared_at);
        }

        // The declaredAt list is not passed on here, because a resolved declaration already names
        // its single site.
        return SymbolFactsSentence(
            (string)declaration.path,
            (int)declaration.line,
            (int)declaration.end_line,
            (bool)declaration.corroborated,
            (bool)declaration.is_data,
            ((object[])facts.assignments).Length,
            (string)facts.vocabulary);
    }

    private static IReadOnlySet<SourceFileRole> ReadIncludedRoles(JsonElement arguments)
    {
        // With no "include" argument, or arguments that are not an object, no extra roles are
        // included.
        if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("include", out var include))
        {
            return new HashSet<SourceFileRole>();
        }

        // "include" may be an array of strings or one comma-separated string; non-string array
        // items are ignored and any other kind includes nothing.
        return include.ValueKind switch
        {
            JsonValueKind.Array =>
                SourceFileRoles.ParseInclude(include.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())),
            JsonValueKind.String =>
                SourceFileRoles.ParseInclude((include.GetString() ?? string.Empty).Split(',')),
            _ => new HashSet<SourceFileRole>()
        };
    }

    private static Dictionary<string, int> CountLeftOut(IEnumerable<(string Path, SourceFileRole Role)> leftOut)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only tests, generated and docs files are counted; files left out for any other role are
        // not reported.
        foreach (var role in new[] { SourceFileRole.Tests, SourceFileRole.Generated, SourceFileRole.Docs })
        {
            var count = leftOut.Count(entry => entry.Role == role);
            if (count > 0)
            {
                counts[SourceFileRoles.Name(role)] = count;
            }
        }

        // Null rather than an empty map when nothing was left out, so the result can be omitted.
        return counts.Count == 0 ? null : counts;
    }
}
