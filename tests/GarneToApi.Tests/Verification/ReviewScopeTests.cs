/*
 * Checks how ReviewScope.Select turns named paths in a temporary workspace into a file list, and
 * how TooLargeQuestion turns a selection over the limit into folder choices. One test expects a
 * whole folder that fits; the other expects a part over the limit to select nothing and offer its
 * subfolders.
 */
using GarneTo.Api.Core.Agent.Review;
using GarneToApi.Tests.Tools;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class ReviewScopeTests
{
    [Fact]
    public void Named_folder_within_the_limit_is_reviewed_whole_without_dependencies_or_paths_outside()
    {
        using var project = new TempWorkspace(("src/b.cs", "b"), ("src/a.cs", "a"), ("src/node_modules/x.js", "x"), ("README.md", "r"));

        // The folder and a file inside it are both named, and a third path leaves the root. The
        // expected list still holds each file once, sorted, and has nothing from node_modules,
        // README.md or outside the root.
        var selection = ReviewScope.Select(project.Root, ["src", "src/a.cs", "../elsewhere"]);

        Assert.False(selection.TooLarge);
        Assert.Equal(["src/a.cs", "src/b.cs"], selection.Files);
    }

    [Fact]
    public void Named_part_above_the_limit_chooses_nothing_and_offers_its_folders_largest_first()
    {
        // Fourteen files in app/api, eight in app/web and one directly in app make the 23 asserted
        // as Total. The 14 before the 8 is what sets the order of the offered folders.
        var files = Enumerable.Range(0, 14).Select(i => ($"app/api/f{i}.cs", "x"))
            .Concat(Enumerable.Range(0, 8).Select(i => ($"app/web/g{i}.ts", "x")))
            .Append(("app/Program.cs", "x")).ToArray();
        using var project = new TempWorkspace(files);

        var selection = ReviewScope.Select(project.Root, ["app"]);
        // The choices are built from the selection alone, with an empty third argument; only the
        // labels are checked.
        var (_, options) = ReviewScope.TooLargeQuestion(selection, "app", []);

        Assert.True(selection.TooLarge);
        Assert.Empty(selection.Files);
        Assert.Equal(23, selection.Total);
        Assert.Equal(["Review app/api/", "Review app/web/", "Review the files directly in app/"], options.Select(option => option.Label));
    }
}
