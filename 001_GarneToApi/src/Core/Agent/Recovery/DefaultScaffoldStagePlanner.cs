using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The default ordering for building a scaffolded application: project structure and configuration first,
/// then a runnable frontend shell so the preview shows the app early, its features and a visual polish pass,
/// then the backend domain → services → API, and finally the join that connects the frontend to the backend.
/// Which runtimes are planned comes from the module selection, or from the depth when none is given.
/// Stateless, so it is shared safely.
/// </summary>
public sealed class DefaultScaffoldStagePlanner : IScaffoldStagePlanner
{
    // The enterprise visual standard, spelled out in the UI-bound stages. A vague "make the UI excellent" is
    // easy for a model to skip; the items here are the ones that make a UI read as an enterprise app in a
    // screenshot: a real theme pair, a genuine icon library, and imagery that actually renders.
    internal const string EnterpriseUiStandard =
        "APPLY THE ENTERPRISE UI STANDARD BY DEFAULT — even if the request does not explicitly ask for "
        + "icons, images, theming or 'enterprise' styling, produce all of the following: (1) THEME — ship "
        + "BOTH a light and a dark theme driven by CSS variables / design tokens, with a visible toggle that "
        + "re-themes the WHOLE app; both themes must be coherent and readable (never white-on-white or "
        + "black-on-black), and the choice should persist. (2) ICONS — wire a REAL icon library as an actual "
        + "dependency (e.g. lucide-react, @phosphor-icons/react, react-icons or heroicons for web; the "
        + "platform's native icon set otherwise) and use purposeful icons on nav items, stat/metric cards, "
        + "buttons and row actions. Icons MUST actually render — prefer inline SVG or a properly-installed "
        + "icon package over an icon font that may fail to load; never leave empty/missing-glyph boxes. "
        + "(3) IMAGERY — include real, RENDERING imagery: user avatars, a logo / brand mark, and "
        + "illustrative or empty-state art. NEVER reference local image paths that do not exist (e.g. an "
        + "<img> pointing at /images/x.jpg that 404s). Use inline SVG, data-URIs, or a reliable "
        + "generator/service (for example https://api.dicebear.com/9.x/avataaars/svg?seed=NAME for avatars) "
        + "so every image renders on a fresh install. (4) LAYOUT & POLISH — BUILD THE UI THE REQUEST "
        + "DESCRIBES; do NOT impose a generic admin dashboard on an app that is not one. ONLY when the app is "
        + "genuinely a data / admin / analytics dashboard should you add an enterprise shell (a sidebar with "
        + "icon navigation + a top bar + a content area), KPI/stat cards, charts or visualizations, and data "
        + "tables with row actions. For a single-purpose app — a board (e.g. kanban), an editor, a tracker, "
        + "a notes / chat / todo app, a calendar, a game, a form or a landing page — build ITS specific "
        + "primary screen as the main experience and do NOT add KPI/stat cards, charts, a generic data "
        + "table, or a sidebar of unrelated sections it did not ask for. For ANY app keep consistent "
        + "spacing, elevation, corner radius and a coherent color system, comfortable whitespace and clear "
        + "visual hierarchy, and make the layout responsive. Aim for a UI you would put in a product "
        + "screenshot. ";

    public IReadOnlyList<ScaffoldStage> Plan(string objective, string? appDepth = null)
        => Plan(objective, appDepth, null);

    public IReadOnlyList<ScaffoldStage> Plan(string objective, string? appDepth, ScaffoldModuleSelection? modules)
    {
        var question = objective ?? string.Empty;
        var poc = ScaffoldModuleSelection.IsPoc(appDepth);

        // The module selection chooses the toolchains; without one it is resolved from the depth.
        var selection = modules ?? ScaffoldModuleSelection.FromDepth(appDepth);
        var hasFrontend = selection.Frontend;
        var hasBackend = selection.Backend;

        if (!hasBackend && !hasFrontend)
        {
            // Neither toolchain was chosen — a documentation, prompt or notes project, or an unrecognised
            // one. A single stage that writes plain files is the whole plan.
            return new[]
            {
                new ScaffoldStage(
                    "Application",
                    "Create every file needed for the requested application: project/config files, source, and any entry point. Make it build and run. "
                    + "If this application has a user interface, " + EnterpriseUiStandard,
                    BuildCheckpoint: true,
                    "everything the app needs to build and run",
                    false, ScaffoldStageKind.Domain, null, ScaffoldStageComponent.General),
            };
        }

        var stages = new List<ScaffoldStage>();

        // Stage 1 lays down only the project/config files that define the structure and let the application
        // restore and run — no domain code. This establishes the directory layout + build config UP FRONT, so
        // every later stage places its files where the config expects them.
        stages.Add(new ScaffoldStage(
            "Project structure & configuration",
            "Create ONLY the project and configuration files that define the layout and let the toolchain resolve dependencies: "
            + "solution/project files, package manifests, tsconfig/build config, settings, and a .gitignore. "
            + "Do NOT create application source code, entities, controllers, or UI components yet. "
            + $"For each part of the app, commit to ONE toolchain and ONE directory layout and make every config file consistent "
            + $"with it: the frontend package manifest, its build config, and its entry/HTML convention must all match the SAME "
            + $"framework (do not, for example, write a Vite index.html but a Create-React-App react-scripts manifest). "
            + $"Later stages will place all source under the directory these configs define, so the manifest, build tool and "
            + $"entry convention must agree now.",
            BuildCheckpoint: false,
            "the solution, project files and build config",
            false, ScaffoldStageKind.Infrastructure, "ProjectStructure", ScaffoldStageComponent.General));

        if (hasFrontend)
        {
            // The shell stage stays SMALL so it reliably completes and renders: a thin layout shell (nav + content
            // area + theme) plus the primary landing page as a friendly "building" placeholder, so the preview
            // has something real to show as soon as its build succeeds. Later stages build on this shell and
            // replace the placeholder with the real pages.
            stages.Add(new ScaffoldStage(
                "App shell",
                "Create a MINIMAL but RUNNABLE frontend that renders IMMEDIATELY — this is the FIRST thing the user sees in the live preview, so it must build and run on its own BEFORE any features exist. Include ONLY these few files: "
                    + "the entry point (the index/main module) that mounts and renders the root App; "
                    + "the root App with a simple application layout (a header/top bar showing the app name + primary navigation, and a main content area); "
                    + "ONE stylesheet with a small design system (CSS variables for a color palette, spacing and typography, plus a light AND dark theme with a visible toggle); "
                    + "a router if the app will have multiple pages; and the PRIMARY landing page. "
                    + "IMPORTANT — make that landing page a FRIENDLY 'BUILDING' PLACEHOLDER, not a bare heading: show the app name in the header, and in the main area a centered card containing a construction/gear icon (an INLINE SVG gear — do NOT add an icon library) and a reassuring message like 'Your app is being built — features are coming online now…'. "
                    + "Put the attribute data-garneto-placeholder on that card's outermost element, and on nothing else (the build checks that the real pages replaced it). "
                    + "This is intentional: it renders immediately so the preview shows a real, on-brand screen from the very first stage, and later feature stages REPLACE this placeholder with the real pages and content. "
                    + "Keep this stage SMALL — output only these few files. Do NOT build the secondary pages, forms, CRUD or data features yet, and do NOT add icon libraries, charts, data tables or imagery yet; those come in later stages. A large response risks being cut off before it is complete, which would leave the app with no source, so stay minimal. "
                    + "Commit to ONE frontend toolchain and ONE directory layout (matching the package manifest) and keep every file under it. The app MUST build and RENDER this shell in a browser. "
                    + "After this stage the frontend must BUILD and render the shell.",
                BuildCheckpoint: true,
                "a minimal runnable app shell you can preview immediately",
                false, ScaffoldStageKind.Infrastructure, "FrontendShell", ScaffoldStageComponent.Frontend));

            var dataLayer = hasBackend
                ? "the data layer as a service module of ASYNC functions that return IN-MEMORY sample data for now — the backend is built in later stages and a final stage replaces these function bodies with real calls, so keep every screen going through these functions and do NOT call a server yet"
                : "the data layer using IN-MEMORY / HARDCODED sample data held in local state — this is a frontend-only app, so do NOT add an API client, fetch/axios/HTTP calls to a server, or a database";
            stages.Add(new ScaffoldStage(
                "Features",
                "Now build the app's REAL features ON TOP OF the shell from the previous stage — WITHOUT breaking what already renders. "
                    + "THE DEFAULT / HOME ROUTE ('/') MUST BE THE PRIMARY SCREEN THE REQUEST DESCRIBES — build the actual thing the user asked "
                    + "for AS the home experience (for a kanban board the board itself is the home; for a chat app the conversation; for a notes "
                    + "app the notes; for a todo app the task list; for a calendar the calendar). Do NOT add a separate generic 'Dashboard', "
                    + "'Overview' or analytics landing page and do NOT relegate the requested feature to a secondary route, UNLESS the request "
                    + "explicitly asks for a dashboard/overview home. Add secondary pages and navigation ONLY for screens the request actually "
                    + "implies — invent nothing the user did not ask for. "
                    + $"Implement every remaining page/screen and the core interactions the request calls for (create/edit/delete, forms, lists, detail views, and {dataLayer}), "
                    + "and wire each new page into the EXISTING nav/router so it is reachable. Reuse the shell's layout, design tokens and components; "
                    + "do NOT rewrite the shell, re-scaffold the entry, or change the toolchain. Keep the app RUNNABLE throughout — the primary user workflow (e.g. create → edit → delete) must work end to end, "
                    + "and every page/component you add must be imported and rendered (never orphaned). "
                    + "GLOBAL LAYOUT & NO DEAD PAGES — if the app has MULTIPLE top-level sections, wrap every route in a GLOBAL layout (a header, plus a sidebar only when there are several sections) that stays mounted so the user can always navigate; a genuinely SINGLE-SCREEN app needs no sidebar — its one screen is the app. "
                    + "NEVER leave a navigation entry that dead-ends: every nav link must lead to a real page OR to a friendly IN-LAYOUT placeholder ('This section is coming soon' with a one-line note and a way back), and add a catch-all/fallback route that renders that placeholder (inside the layout) for any unmatched path — so a click NEVER shows a blank screen, a raw 404, or an app that loses its layout. "
                    + "This must be a POLISHED, MODERN PRODUCT — not raw unstyled HTML: designed lists (cards or rows, not raw bullets) with hover affordances, styled inputs and buttons with clear hover/focus/disabled states, and real empty, loading and error states. "
                    + EnterpriseUiStandard
                    + "After this stage the frontend must BUILD and the primary workflow must work.",
                BuildCheckpoint: true,
                "the pages, data and interactions, added onto the shell",
                false, ScaffoldStageKind.Domain, null, ScaffoldStageComponent.Frontend));

            // A styling-ONLY finishing pass over the app the Features stage just built. Doing the styling as its
            // own pass, once the data pipe is final, keeps polishing from widening into another rewrite.
            stages.Add(new ScaffoldStage(
                "UI polish & refinement",
                "You are now doing a STRICTLY VISUAL refinement pass over the complete, working frontend from the previous stage. "
                    + "Preserve its architecture and behaviour exactly. Edit EXISTING presentation files only; do not create files and do not edit "
                    + "package manifests, build configuration, entry points, routers, services, data, types, API calls, state shape, component props, "
                    + "exports, routes, or navigation targets. "
                    + "Do not add a dependency, provider, theme system, screen, feature, or abstraction. The feature stage already supplied the product "
                    + "capabilities, icons, imagery and themes it needs; use what is already present. Improve only styling and internal presentation "
                    + "markup: spacing, alignment, responsive layout, visual hierarchy, existing design-token usage, hover/focus/disabled treatment, and "
                    + "intentional empty/loading/error presentation. Keep every existing component mounted and reachable, and keep every import/export "
                    + "and caller contract compatible. Return complete updated content only for existing files that genuinely need a visual change. If a "
                    + "desired visual improvement would require a new file, dependency, public prop, route, provider, state change, or functional "
                    + "rewrite, leave that improvement out. The same application must build and behave identically after this pass.",
                BuildCheckpoint: true,
                "a design pass to make the UI production-quality",
                false, ScaffoldStageKind.Refinement, null, ScaffoldStageComponent.Frontend));
        }

        if (hasBackend)
        {
            stages.Add(new ScaffoldStage(
                "Backend domain model",
                "Create ONLY the backend domain: the entity/model classes and the data-access context (e.g. an EF Core DbContext) with their relationships. No controllers, services, or repositories yet. SOME OF THIS MAY ALREADY EXIST — the backend foundation you were given ships its own base entity and starter types, and they are in the files you can see. Add the entities this app needs BESIDE them; never declare a type that is already declared there. A second declaration of the same name does not override the first, it stops the project compiling.",
                BuildCheckpoint: false,
                "the entities and how they relate",
                false, ScaffoldStageKind.Domain, null, ScaffoldStageComponent.Backend));
            stages.Add(new ScaffoldStage(
                "Backend data & services",
                "Create the backend data-access and business layer: repositories, services, and DTOs for the domain, plus any mapping/config. No HTTP controllers yet. THE ENTITIES ALREADY EXIST — the previous stage created them and they are in the files you were given. Import that namespace and use those exact types. Do NOT declare an entity a second time in your own namespace: two classes with the same name make every reference to it ambiguous and nothing compiles. If an entity is missing a field you need, that is a reason to use the field it does have, not to define a rival class beside it. CRITICAL — cover the WHOLE domain, not just one entity. Go through EVERY entity/model created in the previous stage and, for each one, create a COMPLETE, fully-working concrete repository AND a concrete service (with real CRUD and business logic), not merely an interface. If there are N entities there must be N working repositories and N working services — never leave an entity with only an interface, an empty class, a stub, or a NotImplementedException, and never implement one entity and skip the rest. Every interface you declare MUST have its concrete implementation in this same stage. It is better to give each entity a complete, correct implementation than to leave any of them half-done.",
                BuildCheckpoint: false,
                "repositories, services and DTOs over the domain",
                false, ScaffoldStageKind.Domain, null, ScaffoldStageComponent.Backend));
            stages.Add(new ScaffoldStage(
                "Backend API",
                "Create the backend HTTP layer and wire everything together: controllers/endpoints for each area, request/response handling, dependency registration, auth, and the application entry point (e.g. Program.cs). REGISTER EVERY dependency in the DI container: every repository and service interface that has an implementation MUST be registered in the entry point (e.g. AddScoped<IFoo, Foo>() for each) so that EVERY controller's injected dependency resolves at runtime — a controller that injects a service which was never registered crashes the app on startup. Do not register only some of them; go through all the services and repositories the previous stages created and register each one. The application must START and RUN on a fresh machine against an EMPTY database, not merely compile. If you create the database schema at startup, use a method that works WITHOUT pre-generated migration files — for EF Core call db.Database.EnsureCreated(), NOT db.Database.Migrate() (Migrate() throws on a fresh project that has no Migrations/ folder). Equivalently for other stacks: create/sync the schema on boot rather than depending on migrations that do not exist yet. SEED realistic sample data on first startup, idempotently (only when the relevant tables are empty), so a fresh install is NOT an empty shell — a user opening the app must see real content, not just empty states. Seed a small but representative set for the domain's main entities (for an e-commerce app, e.g. a few categories and several products with names, prices, descriptions and images; for a task app, a handful of tasks; etc.), with sensible relationships, so the primary screens are populated the moment the app comes up. CALL ONLY WHAT EXISTS. The services, repositories and entities were written in the previous stages and are in the files you were given. Before you call a service method, find that method on that interface and match its EXACT name, parameters and return type. If a controller needs something the interface does not have, add it to the interface AND to its implementation in this stage — never call a method that is not declared. Use each entity's OWN id type exactly as declared (if the model says int, the route parameter, the comparison and the service argument are all int — do not switch to Guid). After this stage the backend must COMPILE and START.",
                BuildCheckpoint: true,
                "controllers, auth and the app entry point",
                false, ScaffoldStageKind.Domain, null, ScaffoldStageComponent.Backend));
        }

        if (hasFrontend && hasBackend)
        {
            stages.Add(new ScaffoldStage(
                "API connection",
                "Connect the frontend to the backend it now has. Every function in the app's service layer currently returns sample rows; replace "
                    + "those BODIES with real calls to the routes the backend serves. They are already async, so keep every function name, signature and "
                    + "return type exactly as it is — no screen or component should need editing. Point the frontend's dev-server proxy (or API base URL) at "
                    + "the port the backend actually listens on, and if the app signs people in, store the token the sign-in call returns and send it on every "
                    + "later request. Keep the error handling a real app needs: a failed request must surface as a usable message on screen, never a blank page.",
                BuildCheckpoint: true,
                "swapping the sample data for the real thing",
                false, ScaffoldStageKind.Join, null, ScaffoldStageComponent.Frontend));
        }

        return stages;
    }
}
