using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Patching;

/// <summary>
/// Picks the files an investigation blamed, from evidence first and from the conclusion's file
/// references only when evidence yields nothing; a null investigation always gives an empty list.
/// </summary>
public static class RootCauseSiteResolver
{
    /// <summary>
    /// Returns each distinct (path, line) pair from "bug" evidence; entries without a positive
    /// start line or with a blank normalized path are dropped, and the comparison is
    /// case-sensitive, unlike Resolve.
    /// </summary>
    public static IReadOnlyList<CauseLine> ResolveLines(LlmInvestigationResult? investigation)
    {
        if (investigation is null)
        {
            return Array.Empty<CauseLine>();
        }

        // Validated evidence replaces raw evidence wholesale when it has any entry; the two are
        // never merged.
        var evidenceSource = investigation.ValidatedEvidence.Count > 0
            ? investigation.ValidatedEvidence
            : investigation.Evidence;

        return evidenceSource
            .Where(item => string.Equals(item.Category?.Trim(), "bug", StringComparison.OrdinalIgnoreCase)
                && item.StartLine is > 0)
            .Select(item => (
                Path: ScopedSectionPathRules.NormalizePath(item.File),
                Line: item.StartLine!.Value))
            .Where(item => !string.IsNullOrWhiteSpace(item.Path))
            .Select(item => new CauseLine(item.Path, item.Line))
            .Distinct()
            .ToArray();
    }

    public static IReadOnlyList<string> Resolve(LlmInvestigationResult? investigation)
    {
        if (investigation is null)
        {
            return Array.Empty<string>();
        }

        // Evidence is the authoritative source: the model records the file of each bug it attributes
        // there. A confidence gate here would discard genuine one-off investigations, so do not add one.
        var evidenceSource = investigation.ValidatedEvidence.Count > 0
            ? investigation.ValidatedEvidence
            : investigation.Evidence;
        // Category matching trims and ignores case, so " Bug " counts while "bugs" does not.
        var bugEvidence = evidenceSource
            .Where(item => string.Equals(item.Category?.Trim(), "bug", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Prefer evidence the model itself marked as a bug. When it marked none, fall back to all
        // evidence: a load-time missing-resource failure can be attributed through file references
        // that do not carry the "bug" category, which previously stranded the repair with nothing to
        // patch. The file-reference fallback below still only yields a result the model actually
        // examined, so this widens the search space without inventing a target.
        var fromEvidence = (bugEvidence.Length == 0 ? evidenceSource : bugEvidence)
            .Select(item => ScopedSectionPathRules.NormalizePath(item.File))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (fromEvidence.Length > 0)
        {
            return fromEvidence;
        }

        return ResolveFromConclusion(investigation);
    }

    /// <summary>
    /// Conclusion/file-reference fallback for when evidence attribution is empty or does not match the
    /// documented file. Uses only files the model actually examined ("File reference:" lines and the
    /// searched sections) — never the project root — and keeps a referenced file only when the
    /// conclusion mentions it, either by path suffix or by its bare file name. The file-name branch is
    /// what recovers load-time failures, where the catalog/parser is attributed by name but classified
    /// as a "resource" artifact, leaving the evidence empty; without it the repair had no target at all.
    /// </summary>
    private static IReadOnlyList<string> ResolveFromConclusion(LlmInvestigationResult investigation)
    {
        var conclusion = investigation.FinalContent;
        if (string.IsNullOrWhiteSpace(conclusion))
        {
            return Array.Empty<string>();
        }

        // Candidates are only files and searched sections the model examined, deduplicated
        // ignoring case; a null section path becomes empty and is then filtered out.
        var candidates = investigation.Files
            .Concat(investigation.Sections.Select(section => section.Path ?? string.Empty))
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A candidate survives on a full-path mention or a bare file-name mention, so two files
        // sharing a name in different folders are both kept when the conclusion names either.
        return candidates
            .Where(path => conclusion.Contains(path, StringComparison.OrdinalIgnoreCase)
                || IsNamedByFileName(conclusion, path))
            .ToArray();
    }

    /// <summary>
    /// True when two normalized paths refer to the same file even if one is an unrooted suffix of the
    /// other (e.g. "Dialogue/Dialogue.cs" matches "Game/Dialogue/Dialogue.cs"). The match always
    /// starts at a path-segment boundary so a sibling file that merely shares a name suffix — such as
    /// "EventObject/ScreenEvent.cs" next to "EventObject/Event.cs" — is not treated as the same file.
    /// </summary>
    public static bool RefersToSameFile(string? left, string? right)
    {
        var normalizedLeft = ScopedSectionPathRules.NormalizePath(left);
        var normalizedRight = ScopedSectionPathRules.NormalizePath(right);
        if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
        {
            return false;
        }

        // Equality is checked first because IsPathSuffixOf needs a strictly longer full path and
        // so never matches equal strings.
        return normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase)
            || IsPathSuffixOf(normalizedLeft, normalizedRight)
            || IsPathSuffixOf(normalizedRight, normalizedLeft);
    }

    private static bool IsPathSuffixOf(string candidateSuffix, string fullPath)
    {
        // The character just before the suffix must be '/': "Dialogue/Event.cs" is a suffix of
        // "Game/Dialogue/Event.cs" (the preceding character is '/'), but "Event.cs" is not a
        // suffix of "ScreenEvent.cs". The length check keeps that index at zero or above.
        return fullPath.Length > candidateSuffix.Length
            && fullPath[fullPath.Length - candidateSuffix.Length - 1] == '/'
            && fullPath.EndsWith(candidateSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the conclusion names the file by its bare file name (e.g. "Game/catalog.cs" for
    /// path "catalogkeys/catalog.cs"). Restricted to names with an extension so generic words are not
    /// matched. Used only as a last resort, after exact-path matching fails.
    /// </summary>
    private static bool IsNamedByFileName(string conclusion, string path)
    {
        var fileName = Path.GetFileName(path);
        // Path.HasExtension rejects names like "Program" that would match ordinary words in prose.
        return !string.IsNullOrWhiteSpace(fileName)
            && Path.HasExtension(fileName)
            && conclusion.Contains(fileName, StringComparison.OrdinalIgnoreCase);
    }
}
