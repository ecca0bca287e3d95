/*
 * Reads a dotenv-style file and returns only the values that neither the process environment nor
 * the existing configuration already supplies. Keys come back in configuration form, with double
 * underscores turned into colons. A missing file yields an empty map. A malformed line, a key
 * outside the allowed pattern, or a repeated kept key throws with the line's number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace GarneTo.Api.Infrastructure.Configuration;

internal static partial class DevelopmentEnvironmentFile
{
    public const string FileName = ".env.development.local";

    public static IReadOnlyDictionary<string, string> LoadMissingValues(
        string path,
        IConfiguration existingConfiguration)
    {
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lineNumber = 0;
        foreach (var rawLine in File.ReadLines(path))
        {
            lineNumber++;
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            // A leading "export " (seven characters) is stripped so shell-style files parse too.
            if (line.StartsWith("export ", StringComparison.Ordinal))
            {
                line = line[7..].TrimStart();
            }
            var separator = line.IndexOf('=');
            // A line with no '=' or with nothing before it is rejected instead of skipped.
            if (separator <= 0)
            {
                throw new InvalidOperationException($"Invalid {FileName} entry at line {lineNumber}.");
            }
            var key = line[..separator].Trim();
            if (!EnvironmentKey().IsMatch(key))
            {
                throw new InvalidOperationException($"Invalid {FileName} key at line {lineNumber}.");
            }
            // For example, "Db__Host" becomes "Db:Host", the nested path configuration expects.
            var configurationKey = key.Replace("__", ":", StringComparison.Ordinal);
            if (values.ContainsKey(configurationKey))
            {
                throw new InvalidOperationException($"Duplicate {FileName} key at line {lineNumber}.");
            }
            // The environment is looked up by the raw key and configuration by the converted key;
            // a whitespace-only value counts as unset, so the file fills it.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(key)) ||
                !string.IsNullOrWhiteSpace(existingConfiguration[configurationKey]))
            {
                continue;
            }
            var value = line[(separator + 1)..].Trim();
            // One matching pair of surrounding quotes is removed without escape handling, so 'a b'
            // yields a b, while "a' is kept as written.
            if (value.Length >= 2 &&
                ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
            {
                value = value[1..^1];
            }
            values.Add(configurationKey, value);
        }
        return values;
    }

    /// <summary>
    /// Keys must start with a letter or underscore and contain only ASCII letters, digits and
    /// underscores.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex EnvironmentKey();
}
