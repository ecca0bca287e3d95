/*
 * Asks a language model, through whichever provider the caller passes, to write one
 * regression-test file for a reported problem, and turns its JSON reply into a ScenarioTest or
 * null. WriteAsync drives the flow. AskAsync sends the fixed system prompt plus a user message
 * that BuildUserMessage assembles from the request: the report, the suite declaration, an example
 * test, evidence and feedback on any earlier attempt. FilesSection adds the project files, and if
 * the reply asks for some, they are read and the model is asked exactly once more with them shown.
 * Parse then takes the path, content, reason and exercised files from the final reply.
 * SuiteArguments separately screens a suite's command arguments and extra environment variables,
 * and SuiteRepairAdvice carries a project-decided repair for the suite.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes the regression test for a scenario, using the project's own framework and an example
/// test from the project as the idiom to copy. This is the language model's job; everything
/// around it - knowing where tests go, which command runs them - comes from the project.
///
/// <see cref="WriteAsync"/> also takes the model's PROVIDER to ask, rather than always
/// the cloud's. Every way the run alters the tree runs there, so the test it writes - the run's
/// only output - is the model's too.
/// </summary>
public sealed class ScenarioTestAuthor : IScenarioTestAuthor
{
    /// <summary>
    /// The only instance state; every other member is static and reads nothing but its arguments
    /// and the constants below.
    /// </summary>
    private readonly ILogger<ScenarioTestAuthor> _logger;

    /// <summary>
    /// Caps on the example test and on the combined evidence text in the user message; Truncate can
    /// exceed each by the length of its "(truncated)" marker.
    /// </summary>
    private const int MaxExampleCharacters = 24_000;
    private const int MaxEvidenceCharacters = 16_000;

    /// <summary>
    /// Sent as the system message on every ask. Parse reads write, path, content, why and exercises
    /// from the JSON shape demanded here. The prompt asks for childRecords only to make the model
    /// commit to its child-record assertions before writing content, and nothing in this class
    /// reads it back.
    /// </summary>
    private const string SystemPrompt =
        """
        You write ONE test file that captures a reported problem, BEFORE any fix exists: a failing test for the
        reported scenario, and passing tests for the existing scenarios next to it.

        The reported scenario's test must FAIL against the code as it is now, for the reason the user described.
        That is the whole point: a test written after a fix mostly restates the fix, and only a test that failed
        first can fail for the right reason.

        A fix can make the reported case work by breaking a neighbouring one, so the same file also asserts the
        EXISTING scenarios that must keep working: the cases the faulty code must still include, and the cases it
        must still exclude - the path the user says already works, and records in the other states the same
        condition decides about. Each of those tests must PASS against the code as it is now.

        Assert a neighbouring scenario only when it has an expected result you can point to:
        the user says it works, or an existing test asserts it, or a sibling in the code that does the same job already behaves that way
        (another report, endpoint or branch for the same kind of record - say which in "why"), or it never runs through
        the code the user reports as wrong. The cases a fix must keep EXCLUDING come from those sources too. A
        case the user did not describe that runs through that code has no known right answer - today's result
        may be the bug itself - so never take what the faulty code does today as the expected result. Leave such
        a case out rather than invent a rule for it.

        Rules:
        - Write it in the project's declared framework, following the example you are given: same import
          style, same naming, a path the runner will collect.
        - The examples below are PSEUDOCODE: they show what to seed, do and assert, not how. Write them in
          the project's own language, test framework and assertion style.
        - Assert the observable behaviour the user described. Do not assert implementation details.
        - Assert the CHANGE the user described, measured across the action: read the value before the action and
          after it, and assert the difference. Do not assert an absolute total that sums or derives from several
          records: everything else you seed also counts toward it, under rules you have not been shown, and a total
          built on a guessed rule fails even after a correct fix.
        - When the problem is about which records a list or report shows, assert that each record the user expects
          is there AND that it shows its own seeded values - the amounts, quantities and states you seeded for that
          record itself. Those are known exactly, so they are not a guessed total. A test that only counts rows
          passes for a fix that lists the right records with the wrong figures.
          For "the overdue-invoices list shows only one of a customer's three overdue invoices":
              seed overdue invoice for customer, amount 120
              seed overdue invoice for customer, amount 80
              seed overdue invoice for customer, amount 45
              overdueInvoices = the overdue-invoices report, only this customer's rows
              expect number of overdueInvoices = 3                          -- every record is listed
              expect amounts of overdueInvoices, sorted = [45, 80, 120]      -- each with its own figures
        - When a listed record's figures come from its CHILD records (an order's shipments, an invoice's lines, an
          employee's timesheet entries), give at least one listed record several child records with different
          figures, and assert the figure it shows for them. With one child each, "show the record's last child" and
          "show the total of its children" print the same number, and a test cannot tell a right fix from a wrong one.
          The sum of what YOU seeded under that one record is known exactly - it is that record's own value, not the
          forbidden total across records. Take how the figure is formed (summed, latest, counted) from the code or a
          sibling that already shows it; if neither shows it, assert only that each record is listed once.
          For "the unbilled-hours report lists only one of an employee's three projects":
              alpha = seed project "Alpha" for employee
              seed timesheet entry for alpha, 3 hours
              seed timesheet entry for alpha, 5 hours                -- several child records under one project
              beta = seed project "Beta" for employee
              seed timesheet entry for beta, 2 hours
              gamma = seed project "Gamma" for employee
              rows = the unbilled-hours report for employee
              expect number of rows = 3
              expect hours on alpha's row = 8                        -- 3 + 5, as the billed-hours report sums them
              expect hours on beta's row = 2
              expect hours on gamma's row = 0
        - Between "before" and "after", perform EXACTLY the action the user reported, through the path they named.
          Never substitute a similar action through another path - least of all one the user says works, which
          would pass and prove nothing - and never seed the action's effect before you read "before".
          For "a refund issued from the admin console does not restore the item's stock; storefront refunds do":
              before = available stock of item
              admin console: issue refund for order            -- the path the user named, not the storefront refund
              after = available stock of item
              expect after = before + 2                        -- the change the user expects, not a total
          and, in its own test, the existing scenario that must stay as it is:
              before = available stock of item
              storefront: refund other order                   -- the path the user says works - it passes now
              after = available stock of item
              expect after = before + 2
        - When the problem is in how records are SAVED - an edit, an update, fields such as who created or changed a
          record - do each step of the scenario as the app does it, in its own request: a NEW database context
          (unit of work, session) per step on the same test database. Never attach an edited copy to a context that
          is still tracking the original - that throws before the save logic runs. And whatever the code reads - the
          current user, the clock - supply it the way the app does: find where the code reads it, and set that up.
          For "after an agent edits a support ticket, its 'Opened by' is empty":
              in a new session on the test database, as user "alice":    -- how the app reads the user
                  create ticket "Printer jam" through the tickets endpoint
              in another new session, as user "bob":                     -- the edit: its own request
                  update the ticket's title to "Printer jam, tray 2" through the same endpoint
              in a third new session:
                  ticket = load the ticket
                  expect ticket opened-by = "alice"                       -- kept
                  expect ticket modified-by = "bob"                       -- and the edit is recorded
        - When the action returns a result that says whether it succeeded - an HTTP or controller result, a status, an
          error object - check that it succeeded in a way that, on failure, PRINTS what came back: its status and its
          value or body. An action refused before the reported behaviour (a read-only record, a validation error, an
          exception the controller caught) then says why, and the test can be set up right; a bare check of the
          result's kind prints only "expected a success result, got an error result" and the reason is lost.
          For "a refund issued from the admin console does not restore the item's stock":
              result = admin console: issue refund for order
              expect result succeeded, otherwise fail with "IssueRefund did not succeed: " + result's status + result's body
        - Seed data the way the project's data model requires it, in whatever language and ORM or schema it uses:
          every required related record (foreign keys, required references), non-null fields, unique keys. A record
          whose required related record is missing is often dropped by a query that joins it, or refused on save - and
          the test then fails before it reaches the reported behaviour. Take those rules from the project's own model,
          schema or migration files, never from a guess.
        - If you need to see a project file you have not been shown - the data model or schema, the code under test, a
          fixture or helper - reply {"needFiles": ["workspace-relative path", ...]} (at most 6, from the project's file
          list) INSTEAD of the test. You are shown them once, and then write the test.
        - Do not modify product code. You are writing a test file and nothing else.
        - Choose a path that does not already exist.
        - If the request cannot honestly be expressed as a failing test — it is subjective, or it is a
          preference with no observable assertion — set "write" to false and say why. That is a correct
          answer, not a failure.

        Reply with JSON only:
        {"write": true|false, "path": "relative/path/of/the/new/test/file",
         "childRecords": {"apply": true|false, "recordWithSeveral": "the listed record you seeded with several child records",
                          "assertedFigures": "EVERY figure on that record's row that comes from its children, each with the value you assert"},
         "content": "the whole file", "why": "what this asserts",
         "exercises": ["the product source files this test calls into, as workspace-relative paths"]}
        Fill "childRecords" BEFORE you write "content": "apply" is true when a listed record's figures come from its child
        records. Then "recordWithSeveral" and "assertedFigures" must describe a record and assertions that are really
        in the file - a record with one child each does not count. Give its children different values for EVERY figure
        the row shows from them (each quantity, amount or count), and assert each one: a fix can total one figure and
        still show the last child's value for another. "apply": false when no listed figure comes from
        child records.
        """;

    // Said to the author when the file it wrote held other tests that fail on the code as it is now.
    internal const string RemoveFailingNeighbours = "Remove those tests from the file.";

    // Said to the author when only the reported scenario's test is wanted.
    internal const string ScenarioOnlyInstruction = "This time write ONLY the test for the reported scenario - no tests for other cases in the file.";

    /// <summary>
    /// Cap for each earlier test file, tried fix, and test-run or compiler output quoted in a retry
    /// section of the user message.
    /// </summary>
    private const int MaxPreviousAttemptCharacters = 4_000;

    public ScenarioTestAuthor(ILogger<ScenarioTestAuthor> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the model declines, when its reply is one Parse cannot use, or when any
    /// exception other than ManagedCreditsExhaustedException occurs. A caller can only tell these
    /// cases apart through the logs.
    /// </summary>
    public async Task<ScenarioTest?> WriteAsync(ScenarioTestRequest request, ILLMProvider provider, CancellationToken cancellationToken)
    {
        try
        {
            // First round: shownFiles is null, so FilesSection lists the project files the model
            // may ask for instead of showing any.
            var content = await AskAsync(request, shownFiles: null, provider, cancellationToken).ConfigureAwait(false);

            // The reply is handed over as a parsed element, or as an undefined one when JsonOf
            // finds no object in it; a reply shaped as the prompt's {"needFiles": [...]} is the
            // case that triggers the second round.
            var requested = ProjectFileRequests.Requested(JsonOf(content));
            // Only once - a second round could ask the same way forever.
            if (requested is { Count: > 0 })
            {
                // The requested paths are logged before anything is read.
                _logger.LogInformation(
                    "Scenario test author asked for files. files={Files}",
                    string.Join(", ", requested));

                // When none of the requested files can be read, the second round still runs, with
                // a note in place of the files, so the model must write or decline rather than ask
                // again.
                var shown = ProjectFileRequests.Read(request.WorkspaceRoot, requested) ?? "(none of those files exist in the project)";
                // The second reply replaces the first entirely; if it asks for files again, Parse
                // finds no path or content in it and the result is null.
                content = await AskAsync(request, shown, provider, cancellationToken).ConfigureAwait(false);
            }

            // Parse returns null for a decline as well as for an unusable reply, so the log below
            // shows wrote=False for both.
            var test = Parse(content);
            _logger.LogInformation(
                "Scenario test authoring. framework={Framework} wrote={Wrote} path={Path}",
                request.Suite.Framework, test is not null, test?.RelativePath ?? "(none)");
            return test;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Rethrown so that running out of managed credits reaches the caller rather than being
            // reported as a test that could not be written.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, whether from the provider, file reading or parsing, is logged
            // with its exception and becomes the same null as a decline.
            _logger.LogWarning(ex, "Scenario test authoring could not run. framework={Framework}", request.Suite.Framework);
            return null;
        }
    }

    /// <summary>
    /// One ask of the model, as JSON. Sent to the PASSED provider, which is the cloud's or the user's own
    /// API - the caller chooses, as for authoring product code.
    /// </summary>
    private static async Task<string> AskAsync(ScenarioTestRequest request, string? shownFiles, ILLMProvider provider, CancellationToken cancellationToken)
    {
        // One structured request with a JSON-object response; the 8,000-token completion cap has
        // to hold the whole test file inside the JSON reply.
        var response = await provider.ExecuteAsync(new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "author.scenario.test.v1",
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            // Deep thinking makes this model spend its whole budget on reasoning and then stop,
            // leaving no message content - the authored test silently goes missing.
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = 8_000,
            Messages =
            [
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage
                {
                    Role = "user",
                    Content = BuildUserMessage(request) + FilesSection(request, shownFiles),
                },
            ],
        }, cancellationToken).ConfigureAwait(false);

        // A payload that is already a JSON object is preferred; otherwise the raw text is used,
        // and ExtractJson later cuts the object out of any surrounding prose or fences.
        return response.Payload.ValueKind == JsonValueKind.Object
            ? response.Payload.GetRawText()
            : response.TextContent;
    }

    /// <summary>What this round shows for project files: the ones it asked for, or the list to ask from.</summary>
    private static string FilesSection(ScenarioTestRequest request, string? shownFiles)
    {
        // Second round: the files are shown with a warning that no further request is possible,
        // which matches WriteAsync's single extra round.
        if (shownFiles is not null)
        {
            return "\nThe project files you asked to see (you cannot ask again - write the test or decline):\n" + shownFiles + "\n";
        }

        // A null ProjectFiles is passed on as an empty list.
        return ProjectFileRequests.Section(request.ProjectFiles ?? []);
    }

    /// <summary>The JSON object in a reply, or nothing for a reply that is not one.</summary>
    private static JsonElement JsonOf(string reply)
    {
        // A reply without a brace pair, or whose cut-out text is not valid JSON, becomes default:
        // an element whose ValueKind is Undefined.
        try
        {
            var json = ExtractJson(reply);
            // Clone detaches the root from the JsonDocument, which is not kept, so the element
            // stays readable after this method returns.
            return json is null ? default : JsonDocument.Parse(json).RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    // Internal test seams.
    internal static string SystemPromptForTest => SystemPrompt;

    /// <summary>
    /// Lets tests check the exact user message without calling a provider.
    /// </summary>
    internal static string BuildUserMessageForTest(ScenarioTestRequest request) => BuildUserMessage(request);

    /// <summary>
    /// The message is built in a fixed order: report, suite declaration, example test, evidence, a
    /// judged-wrong note, declarations, then at most one retry section. The first matching case
    /// picks the retry section: failing neighbours; a judgement with no wrong-failure reason; a
    /// wrong-failure reason; otherwise a compile failure. For example, a PreviousAttempt with no
    /// failing neighbours, no judgement and an empty PreviousAttemptWrongFailure lands in the
    /// compile-failure branch.
    /// </summary>
    private static string BuildUserMessage(ScenarioTestRequest request)
    {
        var builder = new StringBuilder();
        // The user's report goes first, as given.
        builder.Append("What the user reported:\n").Append(request.Objective).Append("\n\n");

        // Command and Arguments are joined with one space, so an empty Arguments leaves only a
        // trailing space after the command.
        builder.Append("This project's test suite, as it declares it:\n")
            .Append("- framework: ").Append(request.Suite.Framework).Append('\n')
            .Append("- language: ").Append(request.Suite.Language).Append('\n')
            .Append("- run with: ").Append(request.Suite.Command).Append(' ').Append(request.Suite.Arguments).Append('\n');

        if (!string.IsNullOrEmpty(request.Suite.WorkingDirectory))
        {
            builder.Append("- from directory: ").Append(request.Suite.WorkingDirectory).Append('\n');
        }

        // The example path and the example content are shown independently: either can appear
        // without the other.
        if (!string.IsNullOrWhiteSpace(request.Suite.ExampleTestPath))
        {
            builder.Append("- an existing test lives at: ").Append(request.Suite.ExampleTestPath).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(request.ExampleTestContent))
        {
            // Fenced in plain triple backticks with no language tag, and cut to
            // MaxExampleCharacters.
            builder.Append("\nAn existing test from this project — follow its idiom:\n```\n")
                .Append(Truncate(request.ExampleTestContent, MaxExampleCharacters))
                .Append("\n```\n");
        }

        // Bounded: an evidence item may be a whole file or a command's output. The budget is shared
        // across the items, so each one gets at least its share.
        if (request.Evidence.Count > 0)
        {
            builder.Append("\nWhat the investigation established:\n");
            // Blank items are dropped before the budget is split, so they take no share of it.
            var evidence = request.Evidence.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
            // Counts down the characters actually appended, truncation markers included.
            var remaining = MaxEvidenceCharacters;
            for (var taken = 0; taken < evidence.Length && remaining > 0; taken++)
            {
                // An even split of what is left among the items not yet placed.
                var share = remaining / (evidence.Length - taken);
                // The limit is the larger of the even share and what this item could take while
                // leaving 1,000 characters for each later item. With 16,000 left and three items,
                // a 20,000-character first item gets max(5,333, min(20,000, 14,000)) = 14,000
                // characters plus the marker. A 500-character item is never cut.
                var item = Truncate(evidence[taken], Math.Max(share, Math.Min(evidence[taken].Length, remaining - (evidence.Length - taken - 1) * 1000)));
                builder.Append("- ").Append(item).Append('\n');
                // Subtracting what was really appended shrinks the later shares. After the
                // 14,000-character cut above (14,014 with marker), 1,986 remain for the last two
                // items. The loop stops once remaining reaches zero, so any items after that are
                // left out.
                remaining -= item.Length;
            }
        }

        // The judgement is framed as the app's intended behaviour, so the next test must expect
        // what it calls correct and still fail on today's code.
        if (request.JudgedWrong is { } judged)
        {
            builder.Append("\nA fix was already tried against an earlier test of yours, and that TEST was judged wrong, not the code: ")
                .Append(judged.Why.Trim())
                .Append("\nTreat that judgement as how the app is meant to work. The test you write must expect what that judgement says ")
                .Append("is correct - never the value the judgement says is wrong - and still fail on the code as it is today, on the ")
                .Append("reported behaviour.");
            if (!string.IsNullOrWhiteSpace(judged.TriedChange))
            {
                // The tried fix is quoted so the model can check that its test would pass once
                // that fix is in place.
                builder.Append(" The fix that was tried (not applied) - with it in place, your test should pass:\n```\n")
                    .Append(Truncate(judged.TriedChange, MaxPreviousAttemptCharacters))
                    .Append("\n```");
            }
            // Declining is offered as the way out when the judgement leaves no test that fails
            // today.
            builder.Append("\nIf, following that judgement, the reported behaviour cannot be shown by a test that fails today, decline.\n");
        }

        // Not on a retry: the retry sections below show the declarations themselves.
        if (request.PreviousAttempt is null && !string.IsNullOrWhiteSpace(request.RelevantDeclarations))
        {
            // On a retry, declarations appear only inside the judged-wrong, wrong-failure and
            // compile-failure sections below.
            builder.Append("\nThe code under test and the types it uses, as they are declared - construct and call only these members:\n")
                .Append(request.RelevantDeclarations)
                .Append('\n');
        }

        // Failing neighbours take precedence over every other retry case; the reported scenario's
        // test is to be kept as written, and only the neighbours go.
        if (request.PreviousAttempt is { } previous && request.NeighboursFailingToday is { Count: > 0 } neighbours)
        {
            builder.Append("\nYour previous test for the reported scenario FAILED FOR THE REPORTED REASON - keep it exactly as it is. ")
                .Append("These other tests in the file also failed, on the code as it is now:\n");
            foreach (var failure in neighbours)
            {
                // Each failing neighbour is named, with what it showed when that is known.
                builder.Append("- ").Append(failure.Test);
                if (!string.IsNullOrWhiteSpace(failure.Shows))
                {
                    builder.Append(": ").Append(failure.Shows);
                }
                builder.Append('\n');
            }
            // ScenarioOnly changes the closing instruction from keeping neighbours that pass today
            // to writing the reported scenario's test alone.
            builder.Append("A test that fails today is not an existing scenario that keeps working: it records a separate problem, ")
                .Append("which the user is told about on its own. ")
                .Append(RemoveFailingNeighbours)
                .Append(request.ScenarioOnly
                    ? " This time write ONLY the test for the reported scenario - no tests for other cases in the file. You wrote "
                    : " Keep only the reported scenario's test and neighbours that pass today. You wrote ")
                .Append(previous.RelativePath).Append(":\n```\n")
                .Append(Truncate(previous.Content, MaxPreviousAttemptCharacters))
                .Append("\n```\n");
        }
        else if (request.PreviousAttempt is { } fit && request.JudgedWrong is not null && string.IsNullOrWhiteSpace(request.PreviousAttemptWrongFailure))
        {
            // Reached only when a judgement exists and no wrong-failure reason is given; the run
            // output quoted is the one taken with the tried fix in place.
            builder.Append("\nThe test that was judged wrong is ")
                .Append(fit.RelativePath).Append(":\n```\n")
                .Append(Truncate(fit.Content, MaxPreviousAttemptCharacters))
                .Append("\n```\nWith the tried fix in place, the test run printed:\n")
                .Append(Truncate(request.PreviousAttemptFailure ?? string.Empty, MaxPreviousAttemptCharacters));
            if (!string.IsNullOrWhiteSpace(request.RelevantDeclarations))
            {
                builder.Append("\nThe code under test and the types it uses, as they are declared:\n")
                    .Append(request.RelevantDeclarations);
            }
            builder.Append("\nWrite it again with its expectation corrected as judged above.\n");
        }
        else if (request.PreviousAttempt is { } failed && !string.IsNullOrWhiteSpace(request.PreviousAttemptWrongFailure))
        {
            // Reached whenever a wrong-failure reason is given and no neighbours fail, whether or
            // not a judgement exists; the reason is followed by a period so it reads as one
            // sentence.
            builder.Append("\nYour previous test ran and FAILED, but not because of the problem the user reported: ")
                .Append(request.PreviousAttemptWrongFailure)
                .Append(". You wrote ")
                .Append(failed.RelativePath).Append(":\n```\n")
                .Append(Truncate(failed.Content, MaxPreviousAttemptCharacters))
                .Append("\n```\nThe test run printed:\n")
                .Append(Truncate(request.PreviousAttemptFailure ?? string.Empty, MaxPreviousAttemptCharacters));
            if (!string.IsNullOrWhiteSpace(request.RelevantDeclarations))
            {
                builder.Append("\nThe code under test and the types it uses, as they are declared:\n")
                    .Append(request.RelevantDeclarations);
            }
            // Asks that every step before the reported action succeed and that each action's
            // result print its status and body, echoing the system prompt's rule on action
            // results.
            builder.Append("\nWrite it again so that everything before the reported action succeeds, and the test fails only ")
                .Append("on its assertion about the reported behaviour. If you cannot, decline rather than guess.\n")
                .Append("Check the result of EVERY action the test calls in a way that prints what came back when it is not a ")
                .Append("success - its status and its value or body (see the rule on action results) - so that, if a step is ")
                .Append("refused again, the run says why rather than only that it was.\n");
        }
        else if (request.PreviousAttempt is { } uncompiled)
        {
            // The fallback for any other previous attempt: it is treated as a compile failure, and
            // PreviousAttemptFailure is presented as the compiler's output.
            builder.Append("\nYour previous test did not compile, so it proved nothing. You wrote ")
                .Append(uncompiled.RelativePath).Append(":\n```\n")
                .Append(Truncate(uncompiled.Content, MaxPreviousAttemptCharacters))
                .Append("\n```\nThe compiler said:\n")
                .Append(Truncate(request.PreviousAttemptFailure ?? string.Empty, MaxPreviousAttemptCharacters));
            if (!string.IsNullOrWhiteSpace(request.RelevantDeclarations))
            {
                builder.Append("\nThe declarations the compiler referred to, as they are in the code:\n")
                    .Append(request.RelevantDeclarations);
            }
            builder.Append("\nWrite it again using only types and members that exist in the code shown. ")
                .Append("If you cannot tell what exists, decline rather than guess.\n");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns null for a reply with no braces, non-object JSON, "write": false, a missing or blank
    /// path or content, or malformed JSON; an absent "write" goes on like true. A reply such as
    /// 'Here: {"write":true,"path":" tests/a.spec.ts ","content":"..."}' yields path
    /// "tests/a.spec.ts", an empty why and no exercises.
    /// </summary>
    private static ScenarioTest? Parse(string content)
    {
        var json = ExtractJson(content);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (root.TryGetProperty("write", out var write) && write.ValueKind == JsonValueKind.False)
            {
                return null;
            }

            var path = ReadString(root, "path");
            var fileContent = ReadString(root, "content");
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(fileContent))
            {
                return null;
            }

            // Only string entries are kept, trimmed, with empty ones dropped; a missing or
            // non-array value gives an empty array.
            var exercises = root.TryGetProperty("exercises", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!.Trim())
                    .Where(item => item.Length > 0)
                    .ToArray()
                : [];

            // The path is trimmed but the content is kept exactly as written, since it is the file
            // itself.
            return new ScenarioTest(path.Trim(), fileContent, ReadString(root, "why") ?? string.Empty, exercises);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any non-string value, including JSON null or a number, reads as null.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Cuts from the first '{' to the last '}', which strips code fences and prose around the
    /// object before parsing.
    /// </summary>
    private static string? ExtractJson(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var trimmed = content.Trim();
        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        // No '{', no '}', or a '}' only before the first '{' means there is no object to cut.
        if (start < 0 || end <= start)
        {
            return null;
        }

        return trimmed[start..(end + 1)];
    }

    /// <summary>
    /// The result can be 14 characters longer than maximum, because the newline, ellipsis and
    /// "(truncated)" marker are added after the cut.
    /// </summary>
    private static string Truncate(string value, int maximum) =>
        value.Length <= maximum ? value : value[..maximum] + "\n… (truncated)";
}

/// <summary>
/// How a problem in the test suite itself should be put right, decided by the project rather
/// than by the language model: running the tests is the project's job, and a package's own tools are the
/// project's own too.
/// </summary>
/// <param name="AlreadyRunnable">The suite's declared command gives reproducible answers already, so nothing should change.</param>
/// <param name="Environment">Extra environment variables for the suite's process.</param>
public sealed record SuiteRepairAdvice(bool AlreadyRunnable, string Arguments, string Why, IReadOnlyDictionary<string, string>? Environment = null);

/// <summary>
/// What the project-level armour on a suite declaration's arguments checks: that they are <see cref="IsSafe(string?)"/> on
/// their own, and that any environment is <see cref="IsSafe(IReadOnlyDictionary{string, string}?)"/> too.
/// </summary>
public static class SuiteArguments
{
    // The most environment variables a suite's process may be given.
    private const int MaxVariables = 8;

    // Characters a shell would read as control or substitution; arguments containing any of them are refused.
    private static readonly char[] ShellCharacters = ['&', '|', ';', '<', '>', '`', '$', '"', '^', '%', '\r', '\n'];

    // A plain environment variable name.
    private static readonly System.Text.RegularExpressions.Regex VariableName = new("^[A-Za-z_][A-Za-z0-9_]{0,63}$");

    /// <summary>
    /// False for null, empty or whitespace arguments and for any string holding one of
    /// ShellCharacters. "test --no-build" passes; "test &amp;&amp; echo" and "test $HOME" are
    /// refused.
    /// </summary>
    public static bool IsSafe(string? arguments) =>
        !string.IsNullOrWhiteSpace(arguments) && arguments.IndexOfAny(ShellCharacters) < 0;

    /// <summary>
    /// A null map means no extra variables and is accepted; an empty dictionary passes as well,
    /// since All holds when there are no entries.
    /// </summary>
    public static bool IsSafe(IReadOnlyDictionary<string, string>? environment)
    {
        if (environment is null)
        {
            return true;
        }

        // Allows at most eight entries. Each name must be plain, must not be in Refused and must
        // not start with DYLD_, with both name checks ignoring case. Each value must be at most
        // 200 characters and free of shell characters. {"CI": "true"} passes; {"ld_preload": "x"}
        // fails on Refused despite its case, and {"DYLD_INSERT_LIBRARIES": "x"} fails on the
        // prefix.
        return environment.Count <= MaxVariables && environment.All(pair =>
            VariableName.IsMatch(pair.Key) &&
            !Refused.Contains(pair.Key) &&
            !pair.Key.StartsWith("DYLD_", StringComparison.OrdinalIgnoreCase) &&
            pair.Value.Length <= 200 && pair.Value.IndexOfAny(ShellCharacters) < 0);
    }

    // Variables the child process's shell, loader or runtime reads before the program's own code runs.
    private static readonly HashSet<string> Refused = new(StringComparer.OrdinalIgnoreCase)
    {
        // what the shell does to everything it runs
        "PATH", "PATHEXT", "COMSPEC", "SHELL", "BASH_ENV", "ENV", "PROMPT_COMMAND", "IFS",
        // what the loader and each runtime read before the program's own first line
        "LD_PRELOAD", "LD_LIBRARY_PATH", "LD_AUDIT",
        "PYTHONSTARTUP", "PYTHONHOME", "NODE_OPTIONS",
        "DOTNET_STARTUP_HOOKS", "JAVA_TOOL_OPTIONS", "PERL5OPT", "RUBYOPT",
    };
}
