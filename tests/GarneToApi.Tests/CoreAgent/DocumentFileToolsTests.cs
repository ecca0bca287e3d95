using GarneTo.Api.Core.Agent.Documents;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class DocumentFileToolsTests
{
    [Fact]
    public void A_document_is_created_once_then_grown_and_edited_exactly_and_code_or_outside_paths_are_refused()
    {
        var root = Directory.CreateTempSubdirectory("garneto-docs-").FullName;
        try
        {
            // Write only creates a file; a second Write to the same path fails.
            Assert.True(DocumentFileTools.Write(root, "docs/design.md", "# Design\nIntro.").Succeeded);
            Assert.False(DocumentFileTools.Write(root, "docs/design.md", "# Again").Succeeded);

            // Append inserts a blank separator line that LinesAdded does not count: 2 lines added,
            // 5 lines in the file.
            var appended = DocumentFileTools.Append(root, "docs/design.md", "## Flow\nIntro.");
            Assert.Equal((2, 5), (appended.LinesAdded, appended.FileLineCount));
            Assert.Equal("# Design\nIntro.\n\n## Flow\nIntro.", File.ReadAllText(Path.Combine(root, "docs", "design.md")));

            // "Intro." occurs twice, so the edit is refused. The two-line search is unique and
            // changes exactly one line.
            Assert.False(DocumentFileTools.Edit(root, "docs/design.md", "Intro.", "Summary.").Succeeded);
            var edited = DocumentFileTools.Edit(root, "docs/design.md", "## Flow\nIntro.", "## Flow\nRequests go to the worker.");
            Assert.Equal((1, 1), (edited.LinesAdded, edited.LinesRemoved));

            // Code files are refused even inside the root.
            Assert.False(DocumentFileTools.Write(root, "src/Program.cs", "class P {}").Succeeded);
            // This sibling path starts with the root's own folder name, so a plain prefix
            // comparison would wrongly admit it.
            var outside = $"../{Path.GetFileName(root)}-outside.md";
            Assert.False(DocumentFileTools.Write(root, outside, "# No").Succeeded);
            Assert.False(File.Exists(Path.Combine(root, outside)));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void A_sibling_folder_whose_name_differs_only_in_case_is_outside_the_workspace()
    {
        var root = Directory.CreateTempSubdirectory("garneto-docs-").FullName;
        var sibling = Path.Combine(Path.GetDirectoryName(root)!, Path.GetFileName(root).ToUpperInvariant());
        try
        {
            Assert.False(DocumentFileTools.Write(root, $"../{Path.GetFileName(sibling)}/notes.md", "# No").Succeeded);
            Assert.False(File.Exists(Path.Combine(sibling, "notes.md")));
        }
        finally
        {
            Directory.Delete(root, true);
            // The sibling is removed only if the refused write created it anyway.
            if (Directory.Exists(sibling)) Directory.Delete(sibling, true);
        }
    }
}
