/*
 * Reads a test result file and returns its failed tests as name and message pairs. A missing file,
 * one larger than 8 MiB, a reparse point or a file that fails to parse yields an empty list. A
 * ".json" file is read as a report with testResults[].assertionResults[] entries. Any other file
 * is parsed as XML, which picks up failed UnitTestResult elements and testcase elements that have
 * a failure or error child. Both paths go through the local Add, which caps counts and lengths,
 * and the result keeps the first failure for each name.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcTestFailure(string Name, string Message);

public static class SdlcTestReportReader
{
    public static IReadOnlyList<SdlcTestFailure> Read(string path)
    {
        // These checks run before the file is opened. The limit, 8 * 1024 * 1024, is 8,388,608
        // bytes.
        if (!File.Exists(path) || new FileInfo(path).Length > 8 * 1024 * 1024 ||
            File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            return [];
        }

        var failures = new List<SdlcTestFailure>();
        try
        {
            // The extension check is case-sensitive, so a file ending in ".JSON" takes the XML
            // path.
            if (Path.GetExtension(path) == ".json")
            {
                using var json = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { MaxDepth = 64 });
                var root = json.RootElement;
                if (root.TryGetProperty("testResults", out var results) && results.ValueKind == JsonValueKind.Array)
                {
                    foreach (var suite in results.EnumerateArray())
                    {
                        if (!suite.TryGetProperty("assertionResults", out var assertions) ||
                            assertions.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (var assertion in assertions.EnumerateArray())
                        {
                            if (!assertion.TryGetProperty("status", out var status) || status.GetString() != "failed")
                            {
                                continue;
                            }

                            // The name comes from fullName, or from title when fullName is absent.
                            // A null name is dropped by Add. GetString throws
                            // InvalidOperationException on a value that is not a string, and the
                            // catch below then returns an empty list for the whole file.
                            var name = assertion.TryGetProperty("fullName", out var fullName)
                                ? fullName.GetString()
                                : assertion.TryGetProperty("title", out var title)
                                    ? title.GetString()
                                    : null;
                            // Only string entries are kept, joined with newlines. A missing array
                            // gives an empty message.
                            var message = assertion.TryGetProperty("failureMessages", out var messages) &&
                                          messages.ValueKind == JsonValueKind.Array
                                ? string.Join("\n", messages.EnumerateArray()
                                    .Where(value => value.ValueKind == JsonValueKind.String)
                                    .Select(value => value.GetString()))
                                : "";
                            Add(name, message);
                        }
                    }
                }
            }
            else
            {
                // DTDs are prohibited, no resolver is set and characters are capped, so the XML
                // cannot pull in external content or grow without bound.
                using var xmlReader = XmlReader.Create(path, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8 * 1024 * 1024
                });
                var document = XDocument.Load(xmlReader);
                // Elements are matched by local name, so any namespace works. The outcome must be
                // exactly "Failed".
                foreach (var result in document.Descendants().Where(element =>
                    element.Name.LocalName == "UnitTestResult" && (string?)element.Attribute("outcome") == "Failed"))
                {
                    Add((string?)result.Attribute("testName"), result.Descendants().FirstOrDefault(
                        element => element.Name.LocalName == "Message")?.Value ?? "");
                }

                foreach (var testCase in document.Descendants().Where(element => element.Name.LocalName == "testcase"))
                {
                    var problem = testCase.Elements().FirstOrDefault(
                        element => element.Name.LocalName is "failure" or "error");
                    if (problem is not null)
                    {
                        // The name joins classname and name with a dot and skips blank parts, so
                        // "Suite" and "adds" give "Suite.adds". The message is the text of the
                        // first failure or error child.
                        Add(string.Join('.', new[] { (string?)testCase.Attribute("classname"), (string?)testCase.Attribute("name") }
                            .Where(value => !string.IsNullOrWhiteSpace(value))), problem.Value);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or XmlException or InvalidOperationException or IOException)
        {
            // One parse error also discards the failures already collected.
            return [];
        }

        // DistinctBy keeps the first failure for each name, compared exactly.
        return failures.DistinctBy(failure => failure.Name, StringComparer.Ordinal).ToArray();

        void Add(string? name, string message)
        {
            // Blank names are skipped. At most 500 failures are added, counting duplicates before
            // they are removed. Names are cut to 500 characters and messages to 4000.
            if (!string.IsNullOrWhiteSpace(name) && failures.Count < 500)
            {
                failures.Add(new SdlcTestFailure(name[..Math.Min(name.Length, 500)], message[..Math.Min(message.Length, 4000)]));
            }
        }
    }
}
