/*
 * Tests four static guards on in-memory file snapshots: reachability pruning from the HTML entry
 * through imports, the check that every registered page route is linked from navigation,
 * build-script sanitizing in package.json, and normalization of staged edit paths. Each test
 * builds its snapshots with Files and asserts directly on the guard's result.
 */
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldGuardTests
{
    private static ScaffoldFileSnapshot[] Files(params (string Path, string Content)[] files)
        => files.Select(file => new ScaffoldFileSnapshot(file.Path, file.Content)).ToArray();

    [Fact]
    public void Orphans_are_the_sources_no_import_reaches_and_pattern_imports_keep_everything()
    {
        // Reachability starts at the script in index.html: main.tsx reaches App, the '@/lib/api'
        // alias and the bare 'utils/format' under src, and App reaches the components barrel, Card
        // through export * and Lazy through a dynamic import. 'react' resolves to no file here,
        // and App.test.tsx is not reported, which leaves only OldApp.tsx.
        var app = Files(
            ("web/package.json", "{}"),
            ("web/index.html", "<script type=\"module\" src=\"/src/main.tsx\"></script>"),
            ("web/src/main.tsx", "import App from './App'\nimport '@/lib/api'\nimport { x } from 'utils/format'\nimport React from 'react'"),
            ("web/src/utils/format.ts", "export const x = 1"),
            ("web/src/App.tsx", "import { Card } from './components'\nconst Page = () => import('./pages/Lazy')"),
            ("web/src/components/index.ts", "export * from './Card'"),
            ("web/src/components/Card.tsx", "export const Card = 1"),
            ("web/src/pages/Lazy.tsx", "export default 1"),
            ("web/src/lib/api.ts", "export {}"),
            ("web/src/App.test.tsx", "test"),
            ("web/src/OldApp.tsx", "export default 2"));

        Assert.Equal(["web/src/OldApp.tsx"], ScaffoldReachabilityGuard.FindPrunableOrphans(app));

        // A single import.meta.glob pattern makes the guard report no orphans at all, not even
        // OldApp.tsx, which lies outside the pattern.
        var globbed = app.Append(new ScaffoldFileSnapshot("web/src/routes.ts", "import.meta.glob('./pages/*.tsx')")).ToArray();
        Assert.Empty(ScaffoldReachabilityGuard.FindPrunableOrphans(globbed));
    }

    [Fact]
    public void Pages_are_unreachable_until_the_navigation_links_them()
    {
        const string registry = "export const domainPages = [{ route: 'notes', label: 'Notes', Component: Notes }, { route: 'tags', label: 'Tags', Component: Tags }]";
        // The registry declares the routes notes and tags, but the layout links only /notes.
        var unlinked = Files(("src/pages/registry.ts", registry), ("src/Layout.tsx", "<nav><NavLink to=\"/notes\">Notes</NavLink></nav>"), ("src/main.tsx", "render()"));

        var report = ScaffoldNavigationGuard.Inspect(unlinked);

        Assert.True(report.PagesAreUnreachable);
        Assert.Equal(["tags"], report.UnlinkedRoutes);
        // The navigation subjects are the registry and then the layout, and main.tsx is left out.
        Assert.Equal(["src/pages/registry.ts", "src/Layout.tsx"], ScaffoldNavigationGuard.NavigationSubjects(unlinked, report, 12));

        // A layout that maps over domainPages links every registered route, so the pages count as
        // reachable.
        var built = Files(("src/pages/registry.ts", registry), ("src/Layout.tsx", "{domainPages.map(p => <NavLink to={`/${p.route}`}>{p.label}</NavLink>)}"));
        Assert.False(ScaffoldNavigationGuard.Inspect(built).PagesAreUnreachable);
    }

    [Fact]
    public void A_build_script_keeps_only_its_bundler_step()
    {
        // Only the build script is rewritten, down to its vite build step; clean and dev keep
        // their original commands.
        var fixedManifest = ScaffoldPackageScriptSanitizer.SanitizeBuildScripts(
            "{ \"scripts\": { \"build\": \"rm -rf node_modules && npm install && vite build\", \"clean\": \"rm -rf dist\", \"dev\": \"vite\" } }");

        Assert.Contains("\"build\": \"vite build\"", fixedManifest);
        Assert.Contains("\"clean\": \"rm -rf dist\"", fixedManifest);
        // A null result means no change: a build script that is already only the bundler step and
        // text that is not JSON both return null.
        Assert.Null(ScaffoldPackageScriptSanitizer.SanitizeBuildScripts("{ \"scripts\": { \"build\": \"vite build\" } }"));
        Assert.Null(ScaffoldPackageScriptSanitizer.SanitizeBuildScripts("not json"));
    }

    [Fact]
    public void Edits_take_the_created_spelling_and_the_last_write_to_a_path_wins()
    {
        // ./SRC\app.tsx matches the created src/App.tsx once case, separators and the leading ./
        // are ignored, so it takes that spelling; the later write to the same path replaces its
        // content in place, and /src/new.ts loses its leading slash.
        var staged = ScaffoldPathNormalizer.Normalize(
            ["src/App.tsx"],
            [new ScaffoldFileEdit("./SRC\\app.tsx", "first"), new ScaffoldFileEdit("/src/new.ts", "x"), new ScaffoldFileEdit("src/App.tsx", "second")]);

        Assert.Equal([new ScaffoldFileEdit("src/App.tsx", "second"), new ScaffoldFileEdit("src/new.ts", "x")], staged);
    }
}
