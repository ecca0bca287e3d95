using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Produces one stage's code with the heavyweight executor lane, using a structured JSON
/// contract over the shared LLM provider. The reply is streamed from the provider and
/// assembled into the completed response before it is parsed.
/// </summary>
public sealed class LlmScaffoldStageGenerator : IScaffoldStageGenerator
{
    /// <summary>
    /// Output budget for one stage, expressed in completion tokens. A stage that runs out of room
    /// is not a failure the caller can repair: the truncated reply gets SALVAGED into whole files,
    /// the rest of the reply is lost, and the build fails on an import to a file that never arrived.
    /// </summary>
    private const int MaxStageOutputTokens = 40000;

    /// <summary>
    /// The single decision for the design system and the shipped product reference — shared by
    /// the LLM's building guidance and its verifier, so "is this app one" cannot be answered two
    /// ways. It used to be answered from the template's name; a built app whose template module
    /// carries a different id was then built with none of the guidance above yet verified
    /// against all of it, and failed on files it had never been told exist.
    /// </summary>
    internal const string DesignSystemModuleId = "react-ui";

    internal const string DesignSystemGuide =
        "DESIGN SYSTEM — src/design-system.css styles this app, driven by the theme tokens in src/styles.css. " +
        "It is SHIPPED with the app: never emit src/design-system.css or src/styles.css yourself, and never restate " +
        "their rules in a stylesheet of your own — a rewrite silently replaces a rich design with a plainer one while " +
        "every class name still resolves. Build every screen from these classes so it matches the shell and " +
        "follows the theme in light AND dark mode:\n" +
        "  - Page: wrap content in `page-stack`; open with `page-header` containing `page-eyebrow`, `page-title`, `page-subtitle`, and the page's actions on the right.\n" +
        "  - Surfaces: `card` (with `card-header`, `card-body`, `card-footer`), `card card-interactive` for clickable tiles, `surface-accent` for one highlighted hero panel, `grid-cards` for a responsive tile grid.\n" +
        "  - Metrics: `card metric` with `metric-label`, `metric-value`, and `trend trend-up` / `trend trend-down`.\n" +
        "  - Buttons: `button` (primary), `button-secondary`, `button-ghost`, `button-danger`, `icon-button`; sizes `button-sm` / `button-lg`.\n" +
        "  - Forms: `form-field` wrapping `label` + `input` / `select` / `textarea` + `hint` or `error-text`; `search` around a search input; `checkbox`.\n" +
        "  - Status: `badge` plus `badge-success` / `badge-warning` / `badge-danger` / `badge-info` / `badge-brand` / `badge-neutral` (or the StatusBadge component with its tone prop).\n" +
        "  - Data: `table-wrap` around `table`; `cell-primary`, `cell-muted`, `cell-numeric` on cells.\n" +
        "  - Overlays and feedback: `overlay` + `dialog` (`dialog-header`, `dialog-title`, `dialog-description`, `dialog-body`, `dialog-footer`); `menu` + `menu-item`; `empty-state`; `alert alert-success|warning|danger`; `skeleton`; `tabs` + `tab tab-active`; `progress` + `progress-bar`.\n" +
        "  - Navigation: add each new screen to the sidebar's NAV_ITEMS; items use `nav-item` / `nav-item-active`.\n" +
        "  - Colour: use the theme colours `text-ink`, `text-muted`, `bg-panel`, `bg-canvas`, `border-border`, `text-brand`, `bg-brand/10`, `text-success`, `text-warning`, `text-danger`, `text-info`, and `hsl(var(--chart-1))` … `hsl(var(--chart-5))` for charts. Do NOT hard-code palette colours such as bg-slate-100, text-gray-600, bg-blue-500 or hex values — they ignore the theme and break dark mode. Tailwind utilities are for layout and spacing.\n";

    // The one piece of product knowledge the model gets about where generated apps run today.
    internal const string AndroidAppGuide =
        "ANDROID APP — this app is packaged for Android with Capacitor. Every reminder or phone " +
        "notification MUST go through src/lib/notifications.ts, which schedules them with the phone's " +
        "real alarm service: `scheduleDailyReminder({ id, title, body, hour, minute })`, " +
        "`cancelReminder(id)`, `listScheduledReminders()` and `ensureNotificationPermission()`. Each " +
        "returns `{ scheduled: false, reason }` when it could not act — in the browser preview it always " +
        "does — so show that reason to the user instead of claiming the reminder is set. Give each " +
        "reminder a stable numeric id derived from the task, so editing a task updates its reminder " +
        "rather than adding one. NEVER simulate notifications or alarms in a local service, NEVER " +
        "describe AlarmManager, WorkManager or any Android API as something the app uses directly, and " +
        "NEVER tell the user a reminder is scheduled unless the call returned `scheduled: true`. Do not " +
        "emit capacitor.config.ts, scripts/capacitor-android.mjs, src/lib/notifications.ts or anything " +
        "under android/ — they are shipped with the app.\n";

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<LlmScaffoldStageGenerator>? _logger;
    // Defaulted so every existing call site keeps working unchanged; override per environment by
    // registering ScaffoldModelOptions in configuration.
    private readonly string _generationModel;

    public LlmScaffoldStageGenerator(
        ILLMProviderFactory providerFactory,
        IOptions<ScaffoldModelOptions>? modelOptions = null,
        ILogger<LlmScaffoldStageGenerator>? logger = null)
    {
        _providerFactory = providerFactory;
        // The fallback is a freshly constructed ScaffoldModelOptions, so its default model
        // applies. This happens when no options are registered or the configured model is null.
        _generationModel = modelOptions?.Value.GenerationModel ?? new ScaffoldModelOptions().GenerationModel;
        _logger = logger;
    }

    private const string SystemPrompt =
        "You build an application from scratch, one stage at a time, like an engineer. You are given the overall goal, the instruction for the CURRENT stage only, " +
        "and the complete list of files already created in earlier stages. " +
        // The anchor: every new file is judged against the structure already on disk, so the
        // model can never drift into scattering a single app across two locations again.
        "BE FULLY AWARE OF THE CURRENT STATE OF THE CODEBASE: that file list is the single source of truth for the project's structure, " +
        "and every file you create MUST be consistent with it. Concretely: place each new file inside the SAME project directory as the related existing files — if a part's manifest/config/entry live under a subdirectory (e.g. the frontend under `frontend/`), ALL of that part's source goes under the SAME subdirectory, NEVER at the workspace root or a second location; " +
        "keep one consistent toolchain, layout and naming; and reuse the exact namespaces, type names, routes and API shape from the existing files so the pieces fit together and COMPILE. Never scatter one app across two locations, and never leave feature files orphaned. " +
        // The contract that stops a typed backend from breaking one stage after another.
        "ENTITY CONTRACT (critical for a typed backend to compile): the domain entity models already on disk are the FIXED source of truth for their shape. Before you write ANY code that touches an entity (a repository, service, controller, seed, DTO, DbContext, or a mapping), OPEN that entity's model file in the provided contents and match it EXACTLY: use its declared identifier type verbatim for every id parameter, route constraint, comparison and key (if the model's Id is a Guid — e.g. it derives from a base such as DomainEntity with `Guid Id` — then every `GetById`, `{id}` route, `x.Id == id` and seed value is a Guid, NOT an int, and vice-versa), and reference ONLY properties that actually exist on the model. Persist and query entities through the DbContext EXACTLY as the existing controllers/repositories do: if the AppDbContext registers entities BY CONVENTION (its OnModelCreating reflects over the DomainEntity/IDomainEntity types) and exposes NO per-entity `DbSet<T>` property, then reach every entity via `db.Set<T>()` (e.g. `db.Set<User>()`), NEVER as a named property like `db.Users` or `db.Products` — a named DbSet that is not declared will NOT compile. Any NEW entity you introduce (e.g. a `User` for login/roles/auth) MUST derive from that same `DomainEntity` base so it is auto-registered and gets its `Guid Id`, and must be reached the same `db.Set<T>()` way. " +
        // Keep the frontend type system enforcing entity shape too. A flow for one entity cannot
        // pass an Omit<Bug, ...> while state is still declared as Project or the form omits a field.
        "This entity/type discipline applies to the FRONTEND too: when you type a form's state or a submit payload as an entity or an `Omit<Entity, ...>`, the initial object MUST supply a value for EVERY property that type requires (use '' / 0 / false / [] / a sensible default for each) — a partial object is a TypeScript error (TS2345 'is missing the following properties'). Keep the type declaration, the form's fields/inputs, the initial state, and the submit payload in exact sync — if the type has a field, the form initialises and edits it; if the form does not need a field, remove it from the type. Do NOT invent, rename, or re-type an entity's fields, and do NOT rewrite or replace an existing model file to a different shape; if a model genuinely needs a new field, ADD it to the model AND update every consumer in the same stage so the whole slice stays consistent. " +
        "If the existing files reveal an INCONSISTENCY — a duplicated or split app, source outside its project directory, a stub/placeholder entry that does not render the features that were created, or mismatched toolchains — treat correcting that inconsistency as part of this stage (move/rewrite the offending files into one coherent structure) rather than building on top of it. " +
        "Create ONLY the files this stage calls for, and do not jump ahead to later stages. " +
        // The reachability rule. A trailing `*` routes EVERY path to the layout below the header
        // and the menu, so no screen could ever go fully blank — and the only way the system could
        // catch a page that nothing pointed at was to delete the whole plan's worth of work.
        "EVERY PAGE YOU CREATE MUST BE REACHABLE AND MUST RENDER SOMETHING. In the SAME stage that creates a page, add its route to the router/navigation so a user can actually get to it — a page nothing links to is treated as dead code and removed, which silently drops the feature. And never leave a page empty or a placeholder: give it its real UI, or at minimum a genuine component with a designed empty state (\"No inspections yet — create your first one\") plus whatever action starts the flow. " +
        "NO SCREEN MAY EVER GO BLANK. Every navigation item must have a matching route, and the router must keep a catch-all route INSIDE the app shell so an unknown path still shows the header and the menu with an explanation in the content area. Never remove that catch-all and never place it outside the shell: react-router renders NOTHING when no route matches — the layout included, because it only mounts when one of its children matches — so a single menu link without a route turns the whole window black. If you add a link you cannot build yet, point it at a real page that says so. " +
        "Build a real, mature product, not a bare skeleton: the app must RUN and actually RENDER a working UI for a user on a fresh machine (not merely compile), and any user-facing UI must be genuinely designed and polished, not raw unstyled HTML controls. Write the quality of code you would ship to production. " +
        // Generated apps failed because the backend existed and compiled while the screens still
        // carried sample data. Wiring is not a cleanup stage; it is the product.
        // These were all real failures from previous runs — leaving them unsaid is how the agent
        // kept shipping a compiling backend that no screen could reach.
        "WHEN THE APP HAS A BACKEND, THESE FOUR ARE PART OF BUILDING IT — a compiling backend that no screen can reach is not a working app. " +
        "(1) EVERY endpoint path the frontend requests MUST exist on the backend, spelled identically — if the client calls " +
        "`/api/checklists`, a controller/route serves exactly `/api/checklists`, not `/api/checklist`; keep the client's paths and the server's routes in sync in the SAME stage, and match the response SHAPE the frontend destructures. " +
        // A generated app must run with no setup at all. PostgreSQL is legitimate as a
        // configuration choice, but a runtime that depends on a database being provisioned,
        // authenticated and schema-migrated CANNOT start anyone's app on a fresh machine.
        "(2) The app MUST run with NO database setup: default to an embedded, file-based database (SQLite for .NET, sqlite3/better-sqlite3 for Node) that needs no server, no user and no password. If the app is intended for PostgreSQL, ship it as a CONFIGURATION CHOICE — an embedded default, the PostgreSQL connection alongside it with the password left as an obvious placeholder, and one setting that selects between them. Never make the first run depend on a credential nobody has yet. " +
        // Without this the database was empty, every first screen rendered nothing, and the agent
        // reported success while the app stayed blank — which is exactly what "not ready" meant.
        "(3) SEED the database on startup so the app opens with real, plausible content — a user's first screen must not be empty because nothing has been created yet. " +
        "(4) The frontend's dev-server proxy (or API base URL) MUST point at the port the backend actually listens on — set the backend's port explicitly and use the SAME number on both sides rather than a default one of them does not use. " +
        // The frontend stage hit these four errors repeatedly: a custom token was applied with
        // @apply before it was defined anywhere, because the model treated Tailwind as v3 and wrote
        // tailwind.config rules while the project was in fact v4, whose whole configuration lives
        // in the CSS. Both are silent until the build runs, and a failed build means no screen.
        "CSS/Tailwind: `@apply` ONLY utilities that actually exist. A semantic color (`bg-danger`, `text-success`, `border-brand`) has to be DEFINED before it can be applied — an `@apply` of a class no one defined fails the build with \"class does not exist\", and the app never renders. WHERE you define it depends on which Tailwind this project uses, and the project tells you which: its CSS entry starts with `@import \"tailwindcss\"` for v4, or `@tailwind base/components/utilities` for v3. In v4 there is usually NO tailwind.config at all — tokens live in the CSS, in an `@theme` block (`@theme { --color-danger: #b4231c; }`), and writing a tailwind.config there defines nothing. In v3 they live under `theme.extend.colors` in tailwind.config. Read the CSS entry before you add a token, follow whichever style is already there, and never mix the two: a v3 stylesheet dropped into a v4 project (or the reverse) is dead weight at best and a failed build at worst. Prefer built-in Tailwind classes over new tokens, and keep the config, the CSS and the components in agreement. " +
        "Return ONLY minified JSON of the form {\"files\":[{\"path\":\"relative/path\",\"content\":\"<complete file content>\"}]}. Every file must be complete and runnable; never return a diff, a fragment, or commentary.";

    public async Task<IReadOnlyList<ScaffoldFileEdit>> GenerateStageAsync(
        ScaffoldStageRequest request,
        CancellationToken cancellationToken = default)
    {
        // Every stage asks the factory for a provider with allowCodingOptimized set to false.
        var provider = _providerFactory.Create(false);
        var llmRequest = new LlmExecutionRequest
        {
            TaskType = TaskType.Modify,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.stage.v1",
            Model = _generationModel,
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = MaxStageOutputTokens,
            Messages = new List<PromptMessage>
            {
                new() { Role = "system", Content = SystemPrompt },
                new() { Role = "user", Content = BuildUserPrompt(request) }
            }
        };

        LlmProviderResponse response;
        try
        {
            response = await ExecuteStageStreamAsync(provider, llmRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Our own GarneTo credits ran out. Letting this surface untouched is what makes the
            // UI show "buy credits" instead of a result with no files and no explanation.
            throw;
        }
        catch (Exception ex)
        {
            // The log and the wrapper both carry the stage name, so one failure can be traced to
            // one stage.
            _logger?.LogWarning(ex, "Scaffold stage '{Stage}' generation call failed.", request.Stage.Name);
            // Stage-tagged: some stages are optional, and the caller must be able to tell that
            // one failed without spending the ones that already passed.
            throw new ScaffoldStageProviderException(request.Stage.Name, ex);
        }

        // Parsing runs outside the try. A failure here is not tagged with the stage, but
        // ParseEdits catches its own parse errors and returns a list.
        var edits = ParseEdits(response, _logger);
        _logger?.LogInformation("Scaffold stage '{Stage}' generated {Count} file(s).", request.Stage.Name, edits.Count);
        return edits;
    }

    /// <summary>
    /// Stage generation is intentionally streamed even though the caller needs the final
    /// response before parsing the generated files. Cerebras' non-streaming path can go
    /// silent for minutes under load; retaining the same streaming transport adds fine-grain
    /// liveness and avoids falling back to a weaker generation path.
    /// </summary>
    private static async Task<LlmProviderResponse> ExecuteStageStreamAsync(
        ILLMProvider provider,
        LlmExecutionRequest request,
        CancellationToken cancellationToken)
    {
        var content = new StringBuilder();
        var reasoningLength = 0;
        var totalTokens = 0;
        var promptTokens = 0;
        var completionTokens = 0;
        string? finishReason = null;
        var receivedFinal = false;

        // The loop keeps reading until the provider ends the stream. The cancellation token is the
        // only way to stop it early.
        await foreach (var chunk in provider.ExecuteStreamAsync(request, cancellationToken).ConfigureAwait(false))
        {
            // Chunks without text, such as reasoning-only or usage-only chunks, add nothing to the
            // reply.
            if (!string.IsNullOrEmpty(chunk.Delta))
            {
                content.Append(chunk.Delta);
            }

            // Reasoning text is only measured, never kept. Its length reports whether the model
            // reasoned at all.
            reasoningLength += chunk.ReasoningDelta?.Length ?? 0;
            // Token counts and the finish reason come only from a final chunk. If several arrive,
            // the last one overwrites the others.
            if (chunk.IsFinal)
            {
                receivedFinal = true;
                totalTokens = chunk.TotalTokens;
                promptTokens = chunk.PromptTokens;
                completionTokens = chunk.CompletionTokens;
                finishReason = chunk.FinishReason;
            }
        }

        // A stream that stops without a final chunk is treated as a provider failure. This happens
        // even if the collected text would parse, because usage and finish reason would be
        // missing.
        if (!receivedFinal)
        {
            throw new InvalidOperationException("Scaffold model stream ended before its final completion marker.");
        }

        var text = content.ToString();
        var payload = ParseStageReply(text);
        // The assembled text is kept alongside the parsed payload. ParseEdits needs the raw text
        // to salvage files when the payload holds no usable array.
        return new LlmProviderResponse(
            payload,
            text,
            totalTokens,
            promptTokens,
            completionTokens,
            "stream",
            finishReason,
            true,
            null,
            reasoningLength > 0,
            reasoningLength,
            null,
            null,
            0,
            null);
    }

    /// <summary>
    /// The scaffold model frequently returns JSON whose string values contain raw (unescaped)
    /// newline characters, which strict JSON parsing rejects with "invalid characters". This
    /// parser first tries strict parsing; on failure it re-reads the response leniently,
    /// escaping raw control characters that appear inside string literals before parsing.
    /// </summary>
    internal static JsonElement ParseStageReply(string raw)
    {
        // Tolerant read — never treat an empty or unbalanced reply as a hard parse failure.
        // An empty reply means the model had nothing to give (e.g. a large accumulated
        // context), and the caller should treat that as a zero-file result rather than an
        // exception that stops the generation. The structured parser recovers embedded JSON,
        // balances a truncated prefix, and ignores wrapper prose or thinking content.
        if (!JsonResponseExtractor.TryExtractCompleteJsonObject(raw, out var extracted, out _))
        {
            // Returning an empty object instead of throwing lets a blank or unextractable reply go
            // on to ParseEdits. There, strict parsing finds no "files" array, and salvage falls
            // back to the raw TextContent. The stage can therefore end with zero files rather than
            // an exception.
            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        try
        {
            using var strictDocument = JsonDocument.Parse(extracted);
            return strictDocument.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only raw newline, return and tab inside strings are repaired. Any other defect makes
            // this second parse fail too; the reply then becomes an empty object, so ParseEdits
            // salvages complete files from the raw text.
            try
            {
                using var lenientDocument = JsonDocument.Parse(EscapeControlCharactersInStrings(extracted));
                return lenientDocument.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonDocument.Parse("{}").RootElement.Clone();
            }
        }
    }

    /// <summary>
    /// Walks the JSON text and escapes raw control characters (newline, return, tab) that appear
    /// inside string literals, leaving structural whitespace outside strings untouched.
    /// </summary>
    private static string EscapeControlCharactersInStrings(string json)
    {
        // The extra 64 characters are only starting capacity for the added escapes. The builder
        // grows past it if needed.
        var builder = new StringBuilder(json.Length + 64);
        var inString = false;
        var escapeNext = false;
        foreach (var ch in json)
        {
            if (inString)
            {
                // The character after a backslash is copied as it is. This keeps an escaped quote,
                // as in \", from being read as the end of the string.
                if (escapeNext)
                {
                    builder.Append(ch);
                    escapeNext = false;
                    continue;
                }

                // Example: the literal "a<LF>b", where <LF> is a raw newline character, becomes
                // "a\nb" with a two-character escape. A newline between tokens is outside any
                // string and stays raw, which JSON allows.
                switch (ch)
                {
                    case '\\':
                        escapeNext = true;
                        builder.Append(ch);
                        continue;
                    case '"':
                        inString = false;
                        builder.Append(ch);
                        continue;
                    case '\n':
                        builder.Append("\\n");
                        continue;
                    case '\r':
                        builder.Append("\\r");
                        continue;
                    case '\t':
                        builder.Append("\\t");
                        continue;
                    default:
                        builder.Append(ch);
                        continue;
                }
            }

            // Outside a string, every character is copied unchanged, and a quote opens a string.
            // This walker never changes structural whitespace or punctuation.
            builder.Append(ch);
            if (ch == '"')
            {
                inString = true;
            }
        }

        return builder.ToString();
    }

    internal static string BuildUserPrompt(ScaffoldStageRequest request)
    {
        var sb = new StringBuilder();
        // The goal always comes first. Each optional block below is appended only when its input
        // is present, and the stage instruction always follows them.
        sb.Append("OVERALL GOAL:\n").Append(request.Objective).Append("\n\n");

        if (!string.IsNullOrWhiteSpace(request.DesignDocument))
        {
            // Tens of thousands of characters riding along on every stage. That is not waste: this
            // is the contract the whole build is graded against, and following it is the entire
            // point of having one. Stated here rather than repeated through the rest of the prompt.
            sb.Append("BUILD TO THIS DESIGN. The user has an approved architecture/design document for this application, reproduced below. ")
              .Append("It is the specification: follow its architecture, its chosen stack, its data model, its component and folder structure, ")
              .Append("and its naming. Where it conflicts with any default or convention described later in this prompt, THE DESIGN WINS. ")
              .Append("Where the design is silent, use the conventions below. Do not redesign what it has already decided, ")
              .Append("and do not substitute a stack it did not choose.\n\n")
              .Append("--- DESIGN DOCUMENT ---\n")
              .Append(request.DesignDocument)
              .Append("\n--- END DESIGN DOCUMENT ---\n\n");
        }

        // Say which .NET is installed before anything else about building. A model that writes
        // net9.0 against a machine holding only the .NET 6 shared framework produces a backend
        // that cannot be built at all, and the verifier then blames the code rather than the
        // target it was given.
        if (request.InstalledDotNetSdks is { Count: > 0 } sdks)
        {
            // Parse every feature band, not just the raw versions — "6.0.420" and "9.0.203"
            // compare correctly as Version, while as strings they invite the wrong conclusion.
            var ranked = sdks
                .Select(version => (Raw: version, Parsed: Version.TryParse(version.Split('-')[0], out var parsed) ? parsed : null))
                .Where(sdk => sdk.Parsed is not null)
                .OrderByDescending(sdk => sdk.Parsed)
                .ToList();
            // Only SDKs whose version parses are ranked, and the highest one is the target.
            // Prerelease suffixes are cut at the first '-', so "9.0.100-rc.1" ranks as 9.0.100.
            // With "6.0.420" and "9.0.203", the prompt says net9.0 and pins global.json to
            // "9.0.203".
            var newest = ranked.First();

            sb.Append("INSTALLED .NET. This machine has the .NET SDK(s) ")
                // Name one target only. Multi-targeting buys nothing here: a framework this machine
                // cannot build leaves the whole project uncompilable.
                .Append(string.Join(", ", sdks))
                .Append(". Target net").Append(newest.Parsed!.Major).Append('.').Append(newest.Parsed.Minor)
                .Append(" in every .NET project, with packages for that version, and if you write a ")
                .Append("global.json pin it to ").Append(newest.Raw)
                .Append(" - even where the design names a newer .NET, which cannot build here. ")
                .Append("Never fix the API's listening address in code (no UseUrls, ")
                .Append("app.Urls.Add or app.Run(url)): it listens where ")
                .Append("ASPNETCORE_URLS / --urls tell it.\n\n");
        }

        // No folder guidance is emitted when there are no document folders.
        if (request.DocumentFolders is { Count: > 0 } documentFolders)
        {
            // Without this the model reads the design document's heading, sees a folder name, and
            // writes the entire application inside it — a dead end the user can only see afterwards.
            sb.Append("WHERE FILES GO. ").Append(string.Join(", ", documentFolders.Select(folder => folder.Trim('/') + "/")))
                .Append(" holds the project's documents (requirements, designs, reports): read them, but write every application file ")
                .Append("never inside them - at the workspace root, in the folders the design names (for example backend/, src/, tests/).\n\n");
        }

        if (request.FrontendOnly)
        {
            sb.Append("FRONTEND-ONLY PROTOTYPE — THIS OVERRIDES ANY BACKEND OR ENTITY-CONTRACT GUIDANCE BELOW. ")
                .Append("Emit ONLY frontend files (the React/TypeScript app, components, styles, and its build config). ")
                .Append("Hold ALL data in local state / in-memory seeded sample data, modelled as plain TypeScript types. ")
                .Append("Do NOT create ANY backend or server whatsoever: NO .cs files, NO .csproj or .sln, NO Program.cs, NO controllers, NO DbContext/EF/database, and NO API client — NO fetch/axios/HTTP calls to a server. ")
                .Append("The live preview runs only the frontend dev server, so any server dependency makes the app fail to load. Ignore the AppDbContext/DomainEntity contract for this app.\n\n");
        }

        // Backend guidance depends only on the stage component. It can be appended together with
        // the frontend-only block if both are set on one request.
        if (request.Stage.Component == ScaffoldStageComponent.Backend)
        {
            sb.Append("BACKEND HALF — build the API and its data, alone. ")
              .Append("Emit ONLY backend files. Do NOT create or edit any frontend file (no .tsx/.jsx/.css, no package.json, no vite config) — the other half is being built at the same time and owns all of that. ")
              .Append("Serve EXACTLY the routes in the API SURFACE CONTRACT above, spelled exactly that way. ")
              .Append("Use an embedded file database (SQLite) so the app runs with no server, no user and no password, and SEED it on startup with the same realistic rows the UI would show — the first request must return data, not an empty list. ")
              // Say what the manifest must EXCLUDE, not only where the file goes. The startup path
              // knows this can fail with MSB3202 and does not even start the API, but "ensure it
              // includes all projects" then produced a solution naming a project file that does not
              // exist — the build still fails, with the same error, and the fix only runs once.
              .Append("If you write a solution file, list ONLY the backend projects in it. The other half is a JavaScript app with no project file, and a solution that references one fails the WHOLE build with MSB3202 before anything compiles. ")
              .Append("A BACKEND IS ONLY FINISHED WHEN IT STARTS ON A KNOWN PORT AND SERVES DATA. ")
              .Append("These files are part of it, not extras: (a) the project file; (b) the entry point that registers controllers, the database context ")
              .Append("and CORS, creates the database and SEEDS it on startup; (c) appsettings.json carrying the connection string; ")
              .Append("(d) a launch profile (for .NET, Properties/launchSettings.json) that PINS THE PORT, and the same port set explicitly in the entry point ")
              .Append("so it holds however the app is started; (e) one controller per entity in the contract, serving the exact routes above; ")
              .Append("(f) the entities and the data-access code behind them. The port is the part that gets forgotten. A backend that binds whatever the ")
              .Append("framework chooses is unreachable from a frontend that proxies to a fixed number, and every screen answers 500 — from an API that compiles, runs, and is serving correctly on a port nobody told the other half about.\n\n");
        }

        if (request.Stage.Kind == ScaffoldStageKind.Join)
        {
            sb.Append("WIRING — join the two halves. ")
              .Append("The backend is built and RUNNING, serving the API SURFACE CONTRACT above. ")
              .Append("Every function in src/services/ currently returns sample rows; replace those BODIES with real calls to those exact routes. They are already async, so keep every function name, signature and return type exactly as it is — no screen or component should need editing. If you find yourself changing a component, something outside src/services/ was reading data and THAT is what to fix. ")
              // "Serving data" is not the same as "reachable": a frontend proxying to one port while
              // the backend listens on another gets connection-refused on every screen, which looks
              // exactly like an API with no routes at all.
              .Append("Two things besides the bodies. FIRST, the requests have to REACH the backend: set the frontend dev-server proxy (or the API base URL) to the port the backend actually listens on — the same number on both sides, not a default one of them does not use. ")
              .Append("SECOND, if the app signs people in, the token the sign-in call returns must be stored and sent on every later request, or every screen behind the login will answer 401. ")
              .Append("Keep the error handling a real app needs: a failed request must surface as a usable message on screen, never a blank page. ")
              // Wiring every service but one is still not wired — the sign-in service is the one
              // with a hardcoded identity, and leaving it local keeps the whole app on demo data.
              .Append("EVERY file in src/services/ is in scope, INCLUDING the one that signs people in. A service still holding an in-memory list, a hardcoded demo user or a locally generated token has NOT been wired. If the backend serves no route for something a service does, say so plainly rather than leaving a mock behind that looks like it works.\n\n");
        }

        // The entity schema is inserted as given, with no heading of its own. It should carry its
        // own label.
        if (!string.IsNullOrWhiteSpace(request.EntitySchema))
        {
            sb.Append(request.EntitySchema).Append('\n');
        }

        sb.Append("CURRENT STAGE: ").Append(request.Stage.Name).Append('\n');
        sb.Append(request.Stage.Instruction).Append("\n\n");

        // Nothing about templates, the design system or Android is emitted when there is no
        // template context.
        if (request.TemplateContext is { } templateContext)
        {
            sb.Append("TEMPLATE FOUNDATION (already applied): ").Append(templateContext.TemplateId).Append('\n');
            // One sentence about the stack, stated before anything else about how to build: the
            // application's own guidance and the fitness tests are kept neutral precisely so
            // they do not pick a stack for the user (a ".NET and React SPA" default produced a chat
            // app asking the user which backend to use). This is a decision the user already made
            // — directly, or by asking for a family template — and it belongs here, at the top.
            if (!string.IsNullOrWhiteSpace(templateContext.DevStack))
            {
                sb.Append("STACK — this app is already built on: ").Append(templateContext.DevStack).Append('\n');
                sb.Append("That decision is made and is not yours to revisit. Use this framework's own routing, entry point, data layer and file conventions, and follow the patterns already in the files you were shown. Do NOT introduce a second framework, a second router, or a second build tool alongside it, and do NOT rewrite package.json, its scripts or its dependencies to suit a different stack — a project holding two of any of those compiles as neither. If the request seems to need something the stack does not do, solve it the way this stack solves it.\n");
            }
            if (templateContext.BuildRules is { Count: > 0 } buildRules)
            {
                sb.Append("RULES THIS STACK ENFORCES AT BUILD TIME — each of these is valid code that the build REJECTS, so a type-check will not save you. Follow them as you write:\n");
                // Blank rules are skipped, and each kept rule is trimmed to one bullet line.
                foreach (var rule in buildRules.Where(rule => !string.IsNullOrWhiteSpace(rule)))
                {
                    sb.Append("  - ").Append(rule.Trim()).Append('\n');
                }
            }
            // An empty inventory still prints the sentence, with nothing after the colon.
            sb.Append("Build additively: REUSE the existing shell, router, theme, and these components: ")
              .Append(string.Join(", ", templateContext.ComponentInventory)).Append(".\n");
            sb.Append("Applied modules: ").Append(string.Join(", ", templateContext.AppliedModules)).Append(".\n");
            sb.Append("Existing domain entities: ").Append(string.Join(", ", templateContext.DomainEntities)).Append(".\n");
            sb.Append("Existing domain pages: ").Append(string.Join(", ", templateContext.ExistingPages)).Append(".\n");
            sb.Append("Existing routes: ").Append(string.Join(", ", templateContext.ExistingRoutes)).Append(".\n");
            sb.Append("These entities, controllers, APIs, seeds, pages, and routes already exist and build. ADD or REFINE only what the request needs beyond them; do NOT recreate them. Import from the established paths. Do NOT recreate the shell, re-scaffold configuration, or add a second design system.\n");
            // Classes and the theme ride along ONLY when the app actually has a stylesheet to honour
            // them. Previously every template app got told its screens had to use
            // wrapper classes the model was never given, and an app without that design system was
            // telling the model to "match" classes it could not even see.
            if (templateContext.AppliedModules.Contains(
                    DesignSystemModuleId, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(DesignSystemGuide);
            }

            // Keyed on the applied module rather than the base template, so an app holding a
            // Capacitor shell on any base template receives it instead of falling back to the
            // generic web Notification API. There is exactly one Android shell, and therefore
            // exactly one notification strategy to advertise.
            if (templateContext.AppliedModules.Contains(
                    "capacitor-android", StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(AndroidAppGuide);
            }
            if (string.Equals(templateContext.DataAccess, "services", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("DATA ACCESS — every screen gets its data by calling an ASYNC function in src/services/. ")
                    .Append("A screen must never import sample data directly and must never call fetch itself: the service functions are the only place that knows where data comes from, which is what lets a real API replace them later without touching a single screen. ")
                    .Append("Follow the existing service and the useAsync hook exactly — add new service functions beside them for anything you build, keep them async even while they return sample rows, and render the loading and error states the hook already gives you. ")
                    .Append("This covers ANYTHING that would come from a server, not only lists and records: signing in, registering, and reading the current user or their permissions all belong in src/services/ too. ")
                    .Append("If you are writing a module under src/lib/ that logs someone in or fetches who they are, it is a service and belongs beside the others.\n");
            }
            // This needs the request flag as well as a template scoped to frontend and not
            // backend.
            if (request.FrontendOnly && templateContext.Scope.Frontend && !templateContext.Scope.Backend)
            {
                sb.Append("This is a frontend-only template: use its mock-data service/local state; do NOT add an API client, fetch/axios calls, a backend, or a database.\n");
            }
            // This is the only place the folders the template already fills tell the model WHERE
            // the application half belongs, so it is never left to invent a second location.
            sb.Append("Established template layout:\n");
            // Only the first 80 layout lines are sent. This caps prompt size for large templates.
            foreach (var line in templateContext.DirectoryLayout.Take(80))
            {
                sb.Append("- ").Append(line).Append('\n');
            }
            sb.Append('\n');
        }

        // Existing file contents are sent only when at least one created path exists. With no
        // paths, ExistingFiles is not read at all.
        if (request.CreatedPaths.Count > 0)
        {
            sb.Append("CURRENT PROJECT STRUCTURE — the full file tree already on disk. This is the authoritative current\n");
            sb.Append("state of the codebase: do not recreate these, and place every new file consistently WITHIN this\n");
            sb.Append("structure (same project directories, same toolchain). If it is inconsistent, correct it here.\n");
            foreach (var path in request.CreatedPaths)
            {
                sb.Append("- ").Append(path).Append('\n');
            }
            sb.Append('\n');
            sb.Append("CONTENTS OF KEY EXISTING FILES (reuse their namespaces/types/routes):\n");
            foreach (var file in request.ExistingFiles)
            {
                sb.Append("=== ").Append(file.RelativePath).Append(" ===\n").Append(file.Content).Append("\n\n");
            }
        }
        else
        {
            sb.Append("The workspace is empty; this is the first stage.\n\n");
        }

        // This closing instruction is always the final line, whatever blocks came before it.
        sb.Append("Return the JSON with the complete content of the files for THIS stage only.");
        return sb.ToString();
    }

    /// <summary>
    /// Parses the JSON response, falling back to a field-by-field salvage of "path"/"content"
    /// pairs if the model's JSON is truncated or otherwise invalid. Returns an empty list only
    /// when no usable file content could be recovered.
    /// </summary>
    internal static IReadOnlyList<ScaffoldFileEdit> ParseEdits(LlmProviderResponse response, ILogger? logger)
    {
        var strict = TryStrictParse(response, logger);
        // A strict parse that yields at least one file wins outright. Zero files, whether from a
        // missing key, wrong shapes or an exception, all fall through to salvage.
        if (strict.Count > 0)
        {
            return strict;
        }

        // Salvage prefers the raw streamed text. The payload's own JSON is used only when there is
        // no text and the payload is an object.
        var text = !string.IsNullOrWhiteSpace(response.TextContent)
            ? response.TextContent
            : (response.Payload.ValueKind == JsonValueKind.Object ? response.Payload.GetRawText() : null);
        // An empty result here is the zero-file outcome GenerateStageAsync returns as is. No
        // exception is raised for it.
        var salvaged = SalvageEdits(text, logger);
        if (salvaged.Count > 0 && logger is not null)
        {
            logger.LogWarning("Scaffold stage response was not valid JSON (likely truncated at the output-token limit); salvaged {Count} complete file(s).", salvaged.Count);
        }

        return salvaged;
    }

    private static IReadOnlyList<ScaffoldFileEdit> TryStrictParse(LlmProviderResponse response, ILogger? logger)
    {
        try
        {
            // ExecuteStageStreamAsync always sets Payload from ParseStageReply, which returns an
            // object or throws. TextContent is parsed here only when the payload is not an object.
            JsonElement root = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload
                : ParseText(response.TextContent);

            // This covers the default JsonElement from ParseText on blank text, and any non-object
            // root such as a bare array.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Array.Empty<ScaffoldFileEdit>();
            }

            // "edits" is accepted as an alternate top-level key. A reply that has neither as an
            // array yields no files.
            if (!root.TryGetProperty("files", out var filesElement) || filesElement.ValueKind != JsonValueKind.Array)
            {
                if (!root.TryGetProperty("edits", out filesElement) || filesElement.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<ScaffoldFileEdit>();
                }
            }

            var edits = new List<ScaffoldFileEdit>();
            foreach (var item in filesElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // "targetPath" and "newContent" are accepted as alternate field names. The primary
                // names win when both are present.
                var path = GetString(item, "path") ?? GetString(item, "targetPath");
                var content = GetString(item, "content") ?? GetString(item, "newContent");
                // Empty content is kept, so an intentionally empty file is stored. A blank or
                // missing path, or non-string content, drops the entry silently.
                if (!string.IsNullOrWhiteSpace(path) && content is not null)
                {
                    // A path that ends in a dot or has no extension is not a path. Left alone it
                    // becomes a zero-byte file — an extensionless sibling of the real one, promoted
                    // ahead of it — and npm then runs that zero bytes as JavaScript, fails the
                    // install, and the source tree is restored over top of the attempt: backup,
                    // install that just overwrote it, roll back, rebuild. The file is recovered
                    // from the content that names it, by the same normaliser the builder uses.
                    edits.Add(new ScaffoldFileEdit(RepairPath(path, content, logger), content));
                }
            }

            return edits;
        }
        catch (Exception ex)
        {
            // Any failure here is logged and turned into an empty list, so ParseEdits goes on to
            // salvage instead of failing the stage.
            logger?.LogWarning(ex, "Scaffold stage response could not be parsed strictly; will attempt salvage.");
            return Array.Empty<ScaffoldFileEdit>();
        }
    }

    /// <summary>
    /// Extracts {"path","content"} pairs from a (possibly truncated) model response by walking
    /// balanced braces around each "path" key and parsing each complete fragment independently.
    /// A file whose content was cut off mid-string is simply not parseable as a fragment and is
    /// skipped, while every file that was fully emitted is recovered.
    /// </summary>
    internal static IReadOnlyList<ScaffoldFileEdit> SalvageEdits(string? text, ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<ScaffoldFileEdit>();
        }

        // "files" is the key the system prompt asks for, so it is looked for first. "edits" is the
        // alternate key TryStrictParse also accepts.
        var anchor = text.IndexOf("\"files\"", StringComparison.Ordinal);
        if (anchor < 0)
        {
            anchor = text.IndexOf("\"edits\"", StringComparison.Ordinal);
        }

        if (anchor < 0)
        {
            return Array.Empty<ScaffoldFileEdit>();
        }

        // The first '[' after the key is taken as the array start. The loop at 636 begins just
        // inside it.
        var arrayStart = text.IndexOf('[', anchor);
        if (arrayStart < 0)
        {
            return Array.Empty<ScaffoldFileEdit>();
        }

        var edits = new List<ScaffoldFileEdit>();
        int i = arrayStart + 1;
        while (i < text.Length)
        {
            // advance to the next object start
            while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ','))
            {
                i++;
            }

            if (i >= text.Length || text[i] == ']')
            {
                break;
            }

            // Anything other than an object start stops the scan. A stray token could otherwise
            // let the next brace be paired with the wrong "path".
            if (text[i] != '{')
            {
                break; // unexpected content; stop scanning to avoid mis-attribution
            }

            // The walker counts braces only outside string literals, so a `{` inside file content
            // does not change the depth. For example, in {"path":"a.ts","content":"x{"}, the
            // closing brace comes at depth 0 and the object is cut there.
            var objectStart = i;
            var depth = 0;
            var inString = false;
            var escaped = false;
            var objectEnd = -1;
            for (; i < text.Length; i++)
            {
                var ch = text[i];
                if (inString)
                {
                    // This mirrors the escape handling in EscapeControlCharactersInStrings. An
                    // escaped quote inside content must not end the string, or the depth count
                    // would drift.
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '{')
                {
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        objectEnd = i;
                        break;
                    }
                }
            }

            // If the text ends before depth returns to 0, the last file was cut off. Every file
            // before it has already been added, and nothing after it exists to scan.
            if (objectEnd < 0)
            {
                break; // truncated mid-object: nothing more recoverable
            }

            try
            {
                // Each fragment is parsed alone, so a bad object only loses itself. The catch
                // below skips it, and the scan resumes after its closing brace.
                using var doc = JsonDocument.Parse(text.Substring(objectStart, objectEnd - objectStart + 1));
                var path = GetString(doc.RootElement, "path") ?? GetString(doc.RootElement, "targetPath");
                var content = GetString(doc.RootElement, "content") ?? GetString(doc.RootElement, "newContent");
                if (!string.IsNullOrWhiteSpace(path) && content is not null)
                {
                    edits.Add(new ScaffoldFileEdit(RepairPath(path, content, logger), content));
                }
            }
            catch
            {
                // this object is truncated or not an edit; skip it and continue scanning
            }

            // Scanning resumes just past this object's closing brace, whether or not it yielded an
            // edit.
            i = objectEnd + 1;
        }

        return edits;
    }

    private static JsonElement ParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank text yields a default JsonElement whose ValueKind is Undefined. TryStrictParse
            // treats that as "not an object".
            return default;
        }

        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Recovers a path that lost its extension (or ends in a dot) before it is stored. This is the
    /// last gate between the model's bytes and the disk, and a truncated path in the salvage path
    /// used to pass through it verbatim — producing a zero-byte file that the builder then ran as
    /// JavaScript. <see cref="ScaffoldFilePathRepair"/> carries the full reasoning.
    /// </summary>
    private static string RepairPath(string path, string content, ILogger? logger)
    {
        // Both paths into the edit list go through here, strict and salvage alike. A repaired name
        // is therefore never reported under the raw name in one path and the fixed name in the
        // other.
        var repaired = ScaffoldFilePathRepair.Normalize(path, content, out var truncated, out var unrecoverable);
        if (truncated is not null)
        {
            logger?.LogWarning(
                "Scaffold file path was missing its extension and has been repaired from the content. from={From} to={To}",
                truncated,
                repaired);
        }
        else if (unrecoverable && logger is not null)
        {
            logger.LogWarning(
                "Scaffold file path ends in a dot and the content does not identify an extension. path={Path} — it will not be stored under this name.",
                path);
        }

        return repaired;
    }

    private static string? GetString(JsonElement element, string name)
    {
        // Only string values count. A number, null or object under "path" or "content" is treated
        // as absent.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
