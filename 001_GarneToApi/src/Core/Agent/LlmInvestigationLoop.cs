using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Errors;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The investigation's live input: the user's pending messages, scoped
/// to this task, and whether the user asked to stop the investigation —
/// read between steps.
/// </summary>
public sealed record InvestigationSteerResult(
    IReadOnlyList<string> Messages,
    bool StopRequested,
    string? StopAcknowledgement = null)
{
    /// <summary>Nothing was asked for this step.</summary>
    public static readonly InvestigationSteerResult None =
        new(Array.Empty<string>(), StopRequested: false);
}

/// <summary>
/// One captured request's resolution. <c>State</c> is one of served,
/// rejected, answered, trust_boundary, out_of_reach. <c>Note</c> is REQUIRED
/// and means different things per state (see the prompt contract): for
/// answered it is the conclusion sentence ("Returns the seeded products
/// list."); for rejected/trust_boundary/out_of_reach it is the negation —
/// what this code already guards (for rejected and trust_boundary) or why
/// there is no foothold here (out_of_reach). The note is quoted on the
/// process detail in place of any badge: it must carry real information,
/// so it is checked against the captured bytes exactly like the decision
/// and investigation text.
/// </summary>
public sealed record CapturedRequestVerdict(string Id, string State, string? Note);

/// <summary>
/// A concern the investigation noticed on the way to the actual goal — an
/// off-goal failure, a one-off module that does real work, a second approach
/// with different semantics. It is guidance to the user, not a fix, and it
/// never gates a passing goal.
/// </summary>
public sealed record InvestigationNotice(
    string Concern,
    string? Where,
    string WhyNotInThisFix,
    string? UserImpact = null)
{
    /// <summary>
    /// Caps the list after de-duplication, so five distinct concerns survive even when earlier
    /// entries repeat.
    /// </summary>
    private const int MaximumNotices = 5;

    /// <summary>The decision's noticed list, first-wins, noise-capped.</summary>
    public static IReadOnlyList<InvestigationNotice> ReadAll(JsonElement decision)
    {
        // A non-object decision or a missing or non-array "noticed" yields an empty list rather
        // than an error.
        if (decision.ValueKind != JsonValueKind.Object
            || !decision.TryGetProperty("noticed", out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<InvestigationNotice>();
        }

        return array.EnumerateArray()
            .Where(static item => item.ValueKind == JsonValueKind.Object)
            .Select(static item =>
            {
                // An entry without a usable concern is dropped entirely; the other fields are
                // optional.
                var concern = StringField(item, "concern");
                if (concern is null)
                    return null;
                var path = StringField(item, "path");
                // A line that is not a number or does not fit in an int is treated as absent
                // rather than throwing.
                int? line = item.TryGetProperty("line", out var lineValue)
                    && lineValue.ValueKind == JsonValueKind.Number && lineValue.TryGetInt32(out var value)
                    ? value
                    : null;
                // Where is "path:line" only for a positive line, e.g. "src/a.cs" with line 12
                // gives "src/a.cs:12"; a line of 0 or less gives the bare path, and no path gives
                // null even when a line is present.
                return new InvestigationNotice(
                    concern,
                    path is null ? null : line is > 0 ? $"{path}:{line}" : path,
                    StringField(item, "why_not_in_this_fix"),
                    StringField(item, "user_impact"));
            })
            .OfType<InvestigationNotice>()
            .DistinctBy(static notice => notice.Concern, StringComparer.Ordinal)
            .Take(MaximumNotices)
            .ToArray();
    }

    /// <summary>
    /// Returns the trimmed string, or null when the property is missing, not a string, or empty or
    /// whitespace. The caller must pass an object, because TryGetProperty throws on other kinds.
    /// </summary>
    internal static string? StringField(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            return null;
        }

        return value.GetString()!.Trim();
    }
}

/// <summary>
/// The investigation's conclusion in user terms, as a divergence
/// shape: what you asked, what it actually does, where, and whether the
/// two agree. Recorded BEFORE the fix is written, and the fix must be
/// consistent with it — a test-to-code retrofit can never pass, because a
/// recorded mismatch means the fix must restore the expected behavior, not
/// redefine it.
///
/// The fix half is just as required: what the fix will KEEP (the
/// intended-looking neighbours it must not touch) and the confirmed second
/// instance of the same mistake — both say where the fix's limit is,
/// where restraint is judged, and both are checked against the captured
/// evidence before the source write.
/// </summary>
public sealed record InvestigationFixShape(
    string? Expected,
    string? Actual,
    string? Where,
    string? Matches,
    IReadOnlyList<string> KeepIncluding,
    IReadOnlyList<string> KeepExcluding,
    IReadOnlyList<string>? SameMistakeElsewhere = null)
{
    /// <summary>The confirmed second instances; [] when a search came back clean.</summary>
    public IReadOnlyList<string> SameMistake => SameMistakeElsewhere ?? Array.Empty<string>();

    /// <summary>
    /// Returns null when the decision is not an object or when every field comes back empty, so
    /// callers never see a shape that holds nothing.
    /// </summary>
    public static InvestigationFixShape? Read(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object)
            return null;
        // A missing section becomes a default element whose kind is Undefined; the helpers below
        // check for an object first, so reading it yields null or empty.
        var divergence = decision.TryGetProperty("divergence", out var parsedDivergence)
            ? parsedDivergence
            : default;
        var shape = decision.TryGetProperty("fix_shape", out var parsedShape)
            ? parsedShape
            : default;
        var whereFile = StringField(divergence, "path");
        // A number with a fraction or outside the int range is treated as absent, like the
        // TryGetInt32 used for notices.
        int? whereLine = divergence.ValueKind == JsonValueKind.Object
            && divergence.TryGetProperty("line", out var line)
            && line.ValueKind == JsonValueKind.Number
            && line.TryGetInt32(out var whereLineValue)
                ? whereLineValue
                : null;
        // Each twin needs both a path and a what; otherwise it is skipped. A positive line is
        // appended, e.g. "a.cs:7 - same null check".
        var sameMistakeElsewhere = shape.ValueKind == JsonValueKind.Object &&
            shape.TryGetProperty("same_mistake_elsewhere", out var twins) &&
            twins.ValueKind == JsonValueKind.Array
            ? twins.EnumerateArray()
                .Where(static item => item.ValueKind == JsonValueKind.Object)
                .Select(static item =>
                {
                    var path = StringField(item, "path");
                    var what = StringField(item, "what");
                    // A missing, non-number or non-int line counts as 0, which leaves the line out
                    // of the text.
                    var line = item.TryGetProperty("line", out var parsed)
                        && parsed.ValueKind == JsonValueKind.Number
                        && parsed.TryGetInt32(out var lineValue) ? lineValue : 0;
                    return path is not null && what is not null
                        ? $"{path}{(line > 0 ? $":{line}" : string.Empty)} - {what}"
                        : null;
                })
                .OfType<string>()
                .ToArray()
            : Array.Empty<string>();
        var result = new InvestigationFixShape(
            StringField(divergence, "expected"),
            StringField(divergence, "actual"),
            whereFile is null
                ? null
                : whereLine is > 0 ? $"{whereFile}:{whereLine}" : whereFile,
            StringField(shape, "matches"),
            StringList(shape, "keep_including"),
            StringList(shape, "keep_excluding"),
            sameMistakeElsewhere);
        // Matches only when every field is empty; any single value, even one keep entry, keeps the
        // result.
        return result is
        {
            Expected: null,
            Actual: null,
            Where: null,
            Matches: null,
            KeepIncluding.Count: 0,
            KeepExcluding.Count: 0,
            SameMistake.Count: 0,
        }
            ? null
            : result;
    }

    /// <summary>
    /// Unlike the notice helper, this one guards the object kind because it receives the
    /// possibly-default divergence and fix_shape elements.
    /// </summary>
    internal static string? StringField(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            return null;
        }

        return value.GetString()!.Trim();
    }

    /// <summary>
    /// Non-string and blank items are dropped and the rest trimmed; duplicates are kept and order
    /// is preserved.
    /// </summary>
    internal static IReadOnlyList<string> StringList(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return value.EnumerateArray()
            .Where(static item =>
                item.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(item.GetString()))
            .Select(static item => item.GetString()!.Trim())
            .ToArray();
    }
}
