/*
 * Turns a user request into a canonical intent summary, either through fixed shortcuts or through
 * one structured LLM call. ClassifyAsync picks the prompt text and answers without the model for
 * an empty prompt, a resolved Plan task type, or an edit-type task type on a workspace that holds
 * source; otherwise it hands off to ClassifyWithLlmAsync. That method packs the prompt, trimmed
 * context, AllowedIntents, ClassificationRules and a response schema into one JSON user message
 * and calls a provider built per call in JSON-object mode. Transport failures and unreadable
 * replies both become IntentClassificationUnavailableException. TryParseResponse checks the reply
 * against AllowedIntents, normalizes each optional field through the small Normalize/Read helpers,
 * then applies cross-field adjustments in a fixed order before building the summary.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Classifies a user request into a canonical intent. The classification decision itself is
/// produced by the configured LLM provider — the classifier is a thin pipeline around that
/// provider call: build the prompt, call the model, surface transport failures, and parse the
/// structured response. If an explicit TaskType is already provided by the caller, that takes
/// precedence and no LLM call is made.
/// </summary>
public sealed class CanonicalIntentClassifier : ICanonicalIntentClassifier
{
    /// <summary>Canonical kind for a request to RUN, BUILD, INSTALL, COMPILE or EXECUTE something. Executed directly.</summary>
    public const string RunCommandIntentKind = "RunCommand";

    /// <summary>Canonical kind used when classification cannot be completed honestly.</summary>
    public const string FallbackIntentKind = "RepoAnalysis";

    /// <summary>
    /// Canonical intent for a request to CREATE a brand-new standalone application or project from scratch
    /// (e.g. "create a todo app", "build a dashboard"). Distinct from RepoModify, which changes EXISTING code.
    /// </summary>
    public const string ScaffoldIntentKind = "RepoScaffold";

    /// <summary>
    /// Case-insensitive match against ScaffoldIntentKind: "reposcaffold" returns true, while null
    /// or any other kind returns false.
    /// </summary>
    internal static bool IsScaffoldIntentKind(string? intentKind)
        => string.Equals(intentKind, ScaffoldIntentKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Default confidence reported for the fallback <see cref="FallbackIntentKind"/> when classification
    /// cannot be resolved. Non-prompt-derived (fallback path only).
    /// </summary>
    private const double FallbackIntentConfidence = 0.5;

    /// <summary>
    /// ClassifyWithLlmAsync asks this factory for a new provider on each model call; the classifier
    /// keeps no provider between calls.
    /// </summary>
    private readonly ILLMProviderFactory _providerFactory;
    /// <summary>
    /// Supplies the model name for the classification prompt. It is queried twice per call: once
    /// when resolving the provider and again when filling the execution request's Model.
    /// </summary>
    private readonly IModelRoutingPolicyService _modelRoutingPolicyService;
    private readonly ILogger<CanonicalIntentClassifier> _logger;

    /// <summary>
    /// Intents offered to the model. Kept here — and only here — because the model selects one of
    /// them; adding one is a deliberate, reviewable change rather than a new consumer of an
    /// unstructured string.
    /// </summary>
    private static readonly string[] AllowedIntents =
    [
        "RepoAnalysis",
        "RepoPlan",
        "RepoModify",
        "RepoScaffold",
        "RunCommand",
        "ArtifactSynthesis",
        "Explain",
        "ExampleOnly",
        "GenerateStandaloneArtifact",
    ];

    /// <summary>
    /// Classification rules, one per line. The first sentence of each rule names an intent that
    /// resolves to a canonical kind — those are the names the model may return in its <c>intent</c>
    /// field, so they must stay in <see cref="AllowedIntents"/>. Whatever follows in parentheses is
    /// an explanation, not something the model is allowed to return.
    /// </summary>
    internal static readonly string[] ClassificationRules =
    [
        "When artifactDestination is present, it is an authoritative flow-specific location policy and overrides the general generated-document folder. For workspaceDocument delivery, choose the category by the requested artifact's purpose and return workspaceDocumentPath as the COMPLETE workspace-relative path inside artifactDestination.root/category, plus workspaceDocumentOperation='create' or 'update'. Choose a descriptive filename and optional phase/feature subfolders; several artifacts may coexist. The policy's generalFile is only for the general stage design, never a catch-all for specific documents. For a revision use the actual existing path; do not create a second copy. For a new artifact choose a non-conflicting path. Do not infer categories by filename keywords. If scope/category is genuinely unclear ask for clarification instead of defaulting to doc/ or docs/. Text formats are not limited to Markdown in this flow. Binary images still use imageGeneration and the image-writing tools, not the text-document author, with their savePath inside the model-selected category folder. Without artifactDestination, preserve the normal document delivery rules below. A missing folder does not mean a new software application is requested.",
        "Choose RepoPlan for requests that ask to plan, design, strategize, create an implementation plan, or outline changes before implementation. This includes improvement plans, architecture design, and multi-step refactoring plans.",
        "Choose RepoScaffold to BUILD A NEW, STANDALONE application or project FROM SCRATCH — a whole app, site, service or tool that does not exist yet (e.g. 'create a todo app', 'build a dashboard', 'make me a landing page', 'build an ecommerce site'). The user wants a brand-new application generated, not a change to existing code. Whenever the request is to CREATE A NEW APP rather than change existing code, prefer RepoScaffold over RepoModify and over the answer/explain intents — a request to build software is never Explain, ExampleOnly, or GenerateStandaloneArtifact.",
        "A request to WRITE ABOUT software is not a request to BUILD it. 'Create a technical design document for a chat app', 'write an implementation plan for a dashboard', 'document the architecture of a new service' all ask for a DOCUMENT — choose RepoPlan (or ArtifactSynthesis when it draws on existing artifacts) and set outputDelivery to workspaceDocument. The subject of the document being an application that does not exist yet does NOT make it a scaffold. Choose RepoScaffold only when the user wants the software itself to exist and run.",
        "The workspaceHasNoSourceFiles flag reports whether the project folder currently holds any source. Treat it as evidence, never as the decision: true makes RepoModify/Explain about existing code impossible and makes RepoScaffold plausible, but a request to write a plan, a design document or an answer is still exactly that in an empty folder.",
        "Choose RepoModify for a direct edit that CHANGES or EXTENDS an EXISTING project — add, modify, remove or fix features, endpoints, components or files in code that already exists (e.g. 'add a login page', 'build out the API with more endpoints', 'fix the bug in OrderService'). The user wants the change applied to the current codebase, not a whole new app and not just a plan.",
        "Choose RunCommand when the user asks to RUN, BUILD, INSTALL, COMPILE, RE-BUILD, or EXECUTE the project or a build/package command — the user wants a command run against the workspace and its result reported, NOT a code change (e.g. 'do an npm install and build again', 'build the app', 'install the dependencies', 'compile it', 'run npm run build', 'rebuild and check for errors', 'run the tests'). This is distinct from RepoModify (which edits code) and RepoAnalysis (which investigates). If the user asks to run/build AND fix any resulting errors, still choose RunCommand — the build is run first and its errors drive the fix.",
        "Choose ArtifactSynthesis when the user asks to create a plan, summary, document, or rollout proposal FROM EXISTING artifact content (e.g. 'create a plan to implement those improvements', 'summarize findings', 'generate a document from the analysis'). These are synthesis/planning requests that use already-gathered context, not new investigation.",
        "Choose RepoAnalysis for requests that ask you to investigate, assess, locate, trace, debug, compare, or answer a question that requires discovering repository evidence.",
        "Choose Explain when the user asks to explain a referenced workspace file, function, logic, or feature, or asks a conceptual what/why/how question. Choose ExampleOnly only when the user explicitly asks for a standalone example, sample, snippet, or demonstration and does not reference workspace code.",
        "Use conversationContext to resolve follow-ups such as 'the above code', 'that example', or 'show another one'. It contains recent conversation turns, not repository evidence. Never claim prior content is unavailable when it is present there.",
        "objective IS the user's current message and the only thing you are classifying. conversationContext is EARLIER turns, for resolving what the current message refers to — never a competing request. When the two disagree, the current message wins: an instruction from a previous turn ('do not fix it', 'just explain', 'only show me') described THAT turn and does not constrain this one. If objective asks for work that an earlier turn declined, the user has changed their mind, which is the normal way a conversation proceeds — classify what they are asking for now.",
        "WRITE A DIRECT ANSWER THE WAY YOU WOULD SAY IT OUT LOUD. Answer the question in the FIRST sentence, in a paragraph block, before any structure at all. Write in the first person, use contractions, and address the user as \"you\": \"You're seeing that because the config pins port 5173, and Vite moves on when it's taken\" — not \"Port Configuration: Vite binds the port specified in vite.config.ts.\"",
        "Leave the title NULL unless the user actually asked for a document. Use heading blocks only when the answer genuinely has several parts a reader would navigate between; two paragraphs need no headings. Use bullets for things that are really a list — options, steps, items — never to chop one explanation into fragments. Reach for code blocks when showing code is clearer than describing it.",
        "PUT INLINE CODE IN BACKTICKS. Any type, class, method, property, keyword, file path, package or command named in a sentence is written as `Lazy<T>`, `applyDiscount`, `src/math.ts`, `npm run dev` — never as bare prose. It is what makes an explanation scannable, and the reader can tell a name from a word at a glance. Language names in running text (C#, TypeScript) are prose, not code; the SYMBOLS of that language are code.",
        "A short question deserves a short answer. If one sentence settles it, send one sentence and stop; padding it into sections to look thorough wastes the reader's time and hides the answer.",
        "For ExampleOnly, answer immediately in directAnswer. For Explain, answer immediately only when it is conceptual or scopeContext contains enough source to explain the referenced workspace code accurately. If a workspace explanation lacks sufficient scopeContext, use disposition=orchestrate and directAnswer=null. A request about the user's own code - a bug in it, a change to it, the exact code to apply to it, even when they ask you not to change their files - needs that code read first: use disposition=orchestrate and directAnswer=null. A direct answer is the complete answer, never a promise to go and read something. Code belongs in a code block. For every other intent, directAnswer must be null.",
        "Choose RepoModify when the user asks to create a new file at a named repository path (e.g. 'create WebAPI/Services/Foo.cs with ...'): they want the file written into the tree. Naming a concrete file path always means RepoModify, even for a brand-new file.",
        "Choose GenerateStandaloneArtifact only when the request is not about repository code and names no repository path (e.g. 'write a poem', 'create a new file from scratch' with no path or destination).",
        "TOOLS AVAILABLE DURING EXECUTION: the agent can search the internet, generate images, run commands that keep running in the background (a dev server, a build, a watcher), and write throwaway probes that prove a claim by exercising the software. These live on the execution path only, so the classification has to say which of them THIS request needs.",
        "Set externalCapabilities to the list of capabilities required, or leave it empty when none are. 'webSearch' when answering correctly needs current or external information the repository cannot supply — a library's latest version, live documentation, a changelog, today's facts, or the user simply asking you to look something up. Facts that change over time — prices and plans, latest versions, release or support status, availability, recent events — need it even when you believe you know them: your knowledge stops at a cutoff, and today's date is given to you as 'today'. 'imageGeneration' when the user wants an image created: a logo, an illustration, artwork, a placeholder photo. 'execution' when the request cannot be answered honestly without RUNNING something — start or serve the app, run a build or the tests, reproduce a bug, confirm an endpoint responds, or check that a change actually works rather than merely compiles.",
        "Judge 'execution' by whether the honest answer requires evidence from a RUN: 'does the login page still work after this change', 'reproduce the crash', 'verify the fix actually works', 'check the endpoint responds'. Reading code to explain what it does does not qualify — do not spin up a server to answer a question the source already answers. Nor does a plain 'run npm install and build', which is RunCommand and is executed directly; 'execution' is for needing evidence FROM a run, not for being asked to run something.",
        "Set 'longRunningProcess' when the work needs something that KEEPS RUNNING rather than finishing: start or serve the app, run a dev server, keep a watcher going, leave it up so it can be used or checked. This is different from 'execution': a build, an install or a test run finishes on its own and is executed directly, but nothing that must stay up can be. If the user says start it, serve it, keep it running, or asks for a URL to open, set 'longRunningProcess'.",
        "When your openingLine says you will look something up, check current information or fetch anything, externalCapabilities must include 'webSearch': the opening line is a promise, and only that route can keep it.",
        "When externalCapabilities is not empty you MUST use disposition=orchestrate with directAnswer=null, whatever the intent. Never answer such a request from memory, never cite a source you have not retrieved, and never claim something runs when you have not run it — the execution path has the tools and will answer from what they return.",
        "If the user asks to create a plan AND save it to a file, that is RepoModify (they want to write content to a file), not RepoPlan.",
        "If the user asks to append content to an existing file, that is RepoModify, not RepoPlan.",
        "Set projectBuildOnly ONLY for a request to run something: true when it is just a plain install, build or run of the project as a whole and nothing more; false when the user names specific commands or tests, asks to reproduce a pipeline or workflow (CI), or wants a verdict or an explanation of the outcome. Judge what they MEANT; there is no list of words. null for anything that is not a request to run something.",
        "Set appDepth ONLY when the user asks for a NEW app to be built: 'poc' when what they describe is a clickable front end with no server of its own (a prototype, a mock-up, sample or in-memory data, explicitly no backend), 'full' when it needs a server side (stored data that persists, a database, sign-in or accounts, an API, real integrations). Judge what they MEANT, from the app they describe; there is no list of words. null when they did not say and their description does not settle it, and null for anything that is not a request for a new app.",
        "Set appDetailsStated ONLY when the user asks for a NEW app to be built: {\"purpose\": what the app is for, \"features\": what it must do - one or two concrete actions such as 'add tasks and tick them off' are enough, \"stack\": the technology to build it with} - each true when what the user has said in this conversation already settles it, false when it does not. Judge what they MEANT; there is no list of words. null for anything that is not a request for a new app.",
        "Set fixWithoutFailingTest to true ONLY when the user, in THIS message, agrees to have a bug fix applied without a failing test showing the problem first - typically after being told no test could be run for it (asking to apply it anyway, to go ahead without the test, or picking the offered choice to apply it unproven). Judge what they MEANT; there is no list of phrases. Otherwise false.",
        "Set reviewTarget ONLY when operation is 'codeReview': what the user wants reviewed. kind 'workingChanges' (my changes, what I just did, uncommitted work - ONLY when they refer to changes), 'branch' (this branch or my branch against its base - ref is the base branch when named, else null), 'commits' (recent commits - ref is the git range or base, e.g. 'HEAD~3'), 'pullRequest' (a PR - ref is its number), 'paths' (files or folders as they stand - paths lists them as written, workspace-relative). When they ask to review their code, the project or the app as it is rather than their changes ('review my code and suggest improvements'), that is 'paths': the folders they mean, or [\".\"] for the whole project when nothing narrower is named. Otherwise null.",
        "A request to review, critique or check code and report its problems or improvements - correctness, security, performance, maintainability, tests - is operation 'codeReview' (the code review), however it is worded and whether or not there are uncommitted changes: 'review my code and provide improvements', 'look over src/services for bugs', 'what would you improve in this file'. RepoAnalysis with an investigationIntent such as architecturalAudit or securityAudit is for a QUESTION about the code - how something works, where something is, why something happens - not for a review. Judge what they MEANT; there is no list of words.",
        "Set testAutomation ONLY when operation is 'testGeneration': levels - the kinds of tests the user wants: 'unit', 'api' (API or integration tests that call endpoints), 'e2e' (end-to-end tests that drive the UI in a browser); ['unit'] when they did not say. targets - the files, folders or features they named, else []. coverage - true when they asked to measure or raise coverage. ci - true when they asked for the tests to run in CI. Otherwise null.",
        "Set mayChangeFiles to false when the user asked you NOT to change their code, in whatever words they chose — 'explain only, do not implement', 'just talk me through it', 'read-only', 'hands off the files', 'theory only', 'review it but do not fix anything'. Judge what they MEANT; there is no list of accepted phrases and you are not matching words. The constraint still holds when the same sentence also describes work that would otherwise be done: 'explain why login fails and how you would fix it' asks for an explanation OF a fix, not the fix. Set it to true for every ordinary request, including one that happens to only read code, because true means nothing forbade changes rather than that changes are wanted. If you are genuinely unsure, choose true: refusing to work when the user wanted work is worse than asking them to repeat themselves.",
        "Set outputDelivery according to the final form the user requested. Use 'workspaceDocument' whenever the user asks for any technical document to be created or saved in the workspace or names the path to save it at. Use it too when the user asks to update, extend or revise a document that already exists in the workspace (a design, a plan, a README, a spec) and set workspaceDocumentPath to that document's workspace-relative path as it appears in scopeFiles or the conversation - changing a document is writing a document, not changing code. When the user names where a NEW document is to be saved, set workspaceDocumentPath to the path the user named (workspace-relative) and workspaceDocumentOperation='create'; an existing file is never overwritten by a create. This decision is independent of the document's subject, structure, and task type. Set workspaceDocumentFileName to a concise content-specific Markdown filename that faithfully names the requested document; return a filename only, never a directory. Do not choose a document template or category that the user did not request. Use 'chatResponse' when the requested output belongs only in chat. Use 'planThenImplement' only when the requested final output is source changes and the user explicitly asks for a planning pass followed by implementation. Use null when no special delivery route applies. These are authoritative delivery decisions; downstream code will not re-read keywords to guess them.",
        "Set taskType to the kind of work requested: 'fix' to repair a bug/error/failing behaviour; 'modify' to add/change/extend/remove a feature or code; 'validate' to check/verify correctness; 'review' to review changes or assess risk; 'plan' to produce a plan without implementing; 'generate' for a standalone answer/artifact. Choose 'fix' vs 'modify' by whether the user is repairing something broken (fix) or building/changing something (modify) — do not rely on keywords alone, read the intent. Use null when no code task applies (e.g. Explain/ExampleOnly).",
        "Set operation to the SPECIALIZED operation the user is asking to run, or 'none' for ordinary code work (build a feature, fix a bug, scaffold an app, answer a question). Values: 'dependency' (add/remove/update/audit packages), 'runCommand' (run/build/install/compile/execute the project or tests — e.g. 'npm install and build again', 'build the app'), 'git' (commit/branch/status/push git operations), 'pullRequest' (open/create a PR), 'issue' (read/implement a tracker issue like 'issue #123'), 'migration' (create/apply/rollback a DB migration), 'deploy' (deploy/ship/rollback/deployment status), 'crossRepo' (an operation across multiple sibling repos), 'testGeneration' (write tests or build test automation for something - unit, API/integration or end-to-end tests, raising coverage, a regression suite), 'codeReview' (review code - my changes, a branch, a pull request, recent commits, or named files and folders), 'securityScan' (scan for secrets/security issues), 'ciSetup' (set up CI / a GitHub Actions workflow), 'refactor' (rename/extract/move/repo-wide behaviour-preserving refactor), 'documentWrite' (write/replace a whole document file like a .md). Read the user's actual intent; 'none' unless it is clearly one of these operations.",
        "Set changeOperation to the KIND of code change being asked for, when the request edits code: 'modifyMethodBody' (change what an existing function/method does), 'addMethod' (add a new function/method), 'addClass', 'addProperty', 'addImport' (only when the change IS the import), 'updateConfigValue' (change a setting/constant), 'addTest' (ONLY when the user is asking for tests to be written), 'modifyMarkupElement' (change UI markup/JSX), 'modifyStyleRule' (change CSS/styles), 'fullFileRewrite' (the user asked to rewrite the file). Judge what the user wants changed, not which words appear. Adding a visible feature to a UI page is modifyMarkupElement or addMethod, NOT addTest. Use null when the request does not edit code.",
        "Set continuationMode to how THIS message relates to the conversation so far: 'newTask' (a fresh, unrelated request), 'activeContinuation' (carries on the same piece of work), 'narrowedContinuation' (same work, now focused on a part of it — including 'now add X', 'also do Y', 'change that to Z' about what was just built), 'artifactUpdate' (extends or updates something already produced), 'branchFromPrior' (related area, different goal), 'clarificationResponse' (ONLY when the user is answering a question the assistant just asked — e.g. picking an offered option or replying yes/no to it). A SHORT message is not a clarification response; judge by whether a question was actually put to them.",
        "Set resolvedRequest when THIS message only makes sense with the conversation - it accepts, confirms or picks something the assistant offered or asked (for example 'yes do it' after the assistant said what it would do next, or 'the second one'): state the request in full, in the user's voice, as they now mean it, naming the thing the assistant offered. When it ANSWERS questions the assistant asked about an earlier request (for example the details of an app to build), the full request is that earlier request together with these answers - keep every specific the user gave in either. Classify the intent, delivery and paths from that request. Use null when the message stands on its own.",
        "Set reviewDocument when outputDelivery is workspaceDocument: true when the document is a technical design, an architecture or an implementation plan - a document whose decisions others will build on and whose consistency, database feasibility, security and effort must hold up - and false for a README, notes, a changelog, a report or any other document.",
        "Set investigationIntent ONLY for read-only/analysis requests (RepoAnalysis, or a question that needs to read the code) to how deeply the codebase must be investigated: 'localizedFix' (read one area/file), 'bugInvestigation' (trace a bug across a few files), 'featureTracing' (trace a feature/flow across a few files), 'architecturalAudit' (survey the whole architecture), 'securityAudit' (security/auth/secret review), 'migrationAssessment' (assess a migration/upgrade), 'repositoryDiscovery' (broad discovery of an unfamiliar repo). Judge from the actual breadth requested. Use null for edits, scaffolds, runs, or when it does not apply.",
        "Set dependencyPackage ONLY when operation is 'dependency' AND the USER named a specific package to add, remove or upgrade — copy their exact package name (e.g. 'react-router-dom', '@tanstack/react-query', 'Newtonsoft.Json'). Null for update-all, for audit, and whenever the user named no package. Never infer one from surrounding prose or from the conversation history: an operation that needs a package and does not have one is a question to ask, not a name to guess.",
        "For operation=dependency, also declare dependencyOperation=add|remove|upgrade|updateAll|audit from the current user's request, and dependencyVersion as the exact requested version or null. Do not infer these from earlier agent narration. Missing/ambiguous operations require clarification; upgrades are rehearsed against the project's tests before user files are changed.",
        "Set implementationScale when the request asks for code to be WRITTEN (RepoModify, RepoScaffold, or a plan that will be implemented): 'large' when it has several distinct deliverables, spans more than one layer or project, or requires creating something that does not exist yet in this workspace — a backend, a database, a service, an authentication system; 'small' when it is a contained change to code that already exists, however fiddly. Judge the WORK ASKED FOR, not how long the sentence is: 'create a backend for this app, wire the frontend to it, use SQLite, and add a connection-string flag' is large; 'show a tooltip on the collapsed sidebar icons' is small. Use null when nothing is being implemented (a question, an explanation, a command to run). A large implementation is planned into a document first and then built from it, so err towards 'large' when the request would leave a reader asking which parts you are going to do.",
        "Set verifyByRunningApp to true ONLY when the user explicitly asks for the app to be started or run to check that the change works (for example: fix it and then start the app to confirm it runs; bring it up in Docker and check it starts). false otherwise - a request to fix, change, build or test something is NOT a request to start the app, and starting it takes minutes. Judge what the user asked for, not which words appear.",
        "Set changesBehaviour when the request changes files: true when intended runtime behavior changes; false for documentation/comments, and for explicitly behavior-preserving code rename/move/refactor. For the latter choose changeOperation=rename, move, or refactor; the worker compares the two versions by execution. Do not label a functional change as behavior-preserving. Null when nothing changes.",
        "Set endpointChanged=true when this request adds or changes a backend HTTP endpoint/route contract; false or null otherwise. This requires exercising the endpoint in a scratch instance, not merely a green build. Decide from the requested semantics, never just filenames or keywords.",
        "Set answerNeedsExecution=true for a repository behaviour question whose answer needs exercising the real code (for example whether a function works or contains a behavioural bug). Use RepoAnalysis and mayChangeFiles=false, not a direct_answer. Choose the appropriate investigationIntent from its allowed values. False for static explanations, documentation and conceptual questions. This field does not authorize changing application files.",
        "Set behaviourSurface=browser when the requested behaviour must be observed by interacting with a rendered screen, or cli when it must be observed through terminal input/output. This includes reproducing a screen bug, exercising an applied UI change and smoking a newly built user journey. Otherwise null: static explanations and function/API/data checks do not need a user-interface driver. Decide from the requested evidence, not words or filenames. Surface selection grants no execution or file-change authority.",
        "Set regression=true when the request needs locating a behavior regression in repository history (previously working behavior is now broken). This requires measured history evidence, not a classifier-only answer. It does not authorize fixes, Git mutations in the user's working tree, or guessing a known-good revision. False for unrelated behavioral questions and conceptual explanations.",
        "Set gitConflictResolution=true only for a request to resolve conflicted source file contents. Route that as normal code modification (operation=none, taskType=Fix), not shell Git commands; the host must build and test the proposed resolution before approval. Merely asking about conflicts or asking to merge/rebase is NOT file-resolution authorization.",
        "For a stored-data/report question that can be settled by source plus read-only query_data measurements, the investigation owns that data proof. Do not additionally require an unrelated function-level harness just because rows are involved. Set answerNeedsExecution=true only if independent code/endpoint execution is also necessary to establish the requested claim. Decide from the actual evidence needed, not a list of words.",
        "Set openingLine to ONE short sentence the user reads first while you work on THIS request: in your own words and in the first person, what you are about to do for it, specific to what they asked. Claim no finding or result yet - nothing has been read. It must not be a line that could open any request. Null when you answer directly in directAnswer, because the answer itself is the first thing they read.",
        "Return only valid JSON matching the schema.",
        "Every response MUST include 'current_understanding' and 'action_rationale'. Together they are ONE short line in the user's chat, in plain words: the finding, then the move. 'current_understanding' = what you just found and what it means (max 160 characters, one sentence). 'action_rationale' = what you are doing next and what you expect it to tell you (max 110 characters, one clause). Shape to aim for: \"The discount takes off 10 instead of 10%, so 10% off 200 gives 190. Checking where the report gets the discount from.\" Name code only when it is the point. Each line must add new information — never parrot the request back, never reword your previous line, never open with filler. Your FIRST line should show what you understood the problem to BE before you announce any search. This is the user's live view of your work, NOT your private reasoning.",
    ];

    /// <summary>
    /// A concrete in-repo path (any dotted token with a dot-EXTENSION). Used only to find repo-file
    /// names in the prompt/history — NOT to classify intent from an extension. A request that names a
    /// path such as <c>WebAPI/Services/Foo.cs</c> is repo-modification work regardless of how it is
    /// worded (e.g. "By the way, create WebAPI/Services/Tournament.cs with …").
    /// </summary>
    private static readonly Regex RepoFilePathPattern = new(
        @"[A-Za-z0-9_.\-]+/[A-Za-z0-9_.\-/]*\.[A-Za-z0-9]{1,6}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Operation names as documented for the reader — a list a person picks from, not text a machine
    /// matches against. Matching request text against it would misclassify anything that mentions
    /// one of these words in passing, so it is not used for that.
    /// </summary>
    public static readonly HashSet<string> KnownOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "dependency", "runCommand", "git", "pullRequest", "issue", "migration", "deploy", "crossRepo", "testGeneration", "codeReview", "securityScan", "ciSetup", "refactor", "documentWrite",
    };

    /// <summary>
    /// Canonical spellings of the investigation depth values. The set ignores case, and
    /// NormalizeInvestigationIntent uses TryGetValue to return the stored spelling, so
    /// "BUGINVESTIGATION" comes out as "bugInvestigation". These are the same values the
    /// investigationIntent schema string offers the model.
    /// </summary>
    private static readonly HashSet<string> KnownInvestigationIntents = new(StringComparer.OrdinalIgnoreCase)
    {
        "localizedFix",
        "bugInvestigation",
        "featureTracing",
        "architecturalAudit",
        "securityAudit",
        "migrationAssessment",
        "repositoryDiscovery",
    };

    /// <summary>
    /// Only the routing policy is optional. The factory and logger are stored exactly as passed.
    /// </summary>
    public CanonicalIntentClassifier(
        ILLMProviderFactory providerFactory,
        ILogger<CanonicalIntentClassifier> logger,
        IModelRoutingPolicyService? modelRoutingPolicyService = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
        // Substituting the null policy object keeps _modelRoutingPolicyService non-null, so the
        // SelectModel calls in ClassifyWithLlmAsync need no null check.
        _modelRoutingPolicyService = modelRoutingPolicyService ?? NullModelRoutingPolicyService.Instance;
    }

    /// <summary>
    /// Returns a summary from the first rule that applies. An empty prompt gives the fallback kind.
    /// A resolved Plan task type gives RepoPlan. An empty workspace goes straight to the model. A
    /// resolved edit-type task, or a requested one in execution mode, gives InlineEdit or
    /// RepoModify. Everything else goes to the model, followed by one post-check. Model failures
    /// surface as exceptions and are never replaced with the fallback kind.
    /// </summary>
    public async Task<CanonicalIntentSummary> ClassifyAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        TaskType? resolvedTaskType = null,
        bool isExecutionMode = false,
        CancellationToken cancellationToken = default)
    {
        // The raw input takes priority over the parsed objective. Objective is used only when
        // OriginalInput is null, empty or whitespace.
        var prompt = string.IsNullOrWhiteSpace(parsedIntent.OriginalInput)
            ? parsedIntent.Objective
            : parsedIntent.OriginalInput;
        // After trimming, a null Objective becomes an empty string. From here prompt is never
        // null, so prompt.Length can be read in the log calls without a check.
        prompt = prompt?.Trim() ?? string.Empty;

        // A blank prompt has nothing to classify. No model call is made, and the caller gets
        // RepoAnalysis at confidence 0.5 with every other summary field left at its default.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return new CanonicalIntentSummary
            {
                Kind = FallbackIntentKind,
                Confidence = FallbackIntentConfidence,
            };
        }

        // Whether the project folder holds no source files: evidence the classification model
        // uses, not a decision about the outcome.
        var workspaceHasNoSourceFiles = FromScratchCreationSignals.WorkspaceHasNoSourceFiles(request.Context?.WorkspaceRoot);

        // An explicit Plan task type needs no LLM call to be a plan request.
        if (resolvedTaskType == TaskType.Plan)
        {
            // This is checked before the empty-workspace branch. A Plan task type therefore
            // returns RepoPlan at 0.95 with no model call, even in a folder with no source.
            return new CanonicalIntentSummary
            {
                Kind = "RepoPlan",
                Confidence = 0.95,
            };
        }

        // An empty project folder skips the task-type shortcuts below, which assume code to modify;
        // the model decides from the request.
        if (workspaceHasNoSourceFiles)
        {
            // Uses the same model path as the general case. Its result is returned without the
            // GenerateStandaloneArtifact-to-RepoModify override that is applied further down.
            var emptyWorkspaceIntent = await ClassifyWithLlmAsync(request, parsedIntent, prompt, workspaceHasNoSourceFiles, cancellationToken);
            _logger.LogInformation(
                "Canonical intent resolved on an empty workspace. kind={Kind} confidence={Confidence:0.00} workspaceRoot={WorkspaceRoot}",
                emptyWorkspaceIntent.Kind,
                emptyWorkspaceIntent.Confidence,
                request.Context?.WorkspaceRoot ?? "<none>");
            return emptyWorkspaceIntent;
        }

        // Reached only when the workspace holds source. A null resolvedTaskType does not match
        // this pattern, and neither does Generate, so both continue to the later checks.
        // Confidence is fixed at 0.93 and no model is consulted.
        if (resolvedTaskType is TaskType.Fix or TaskType.Modify or TaskType.Validate or TaskType.Review)
        {
            // InlineEdit is chosen whenever any target path, ranked section path or IDE action is
            // present. InlineEdit is not in AllowedIntents, so only these shortcut paths can
            // produce it; a model reply naming it is rejected.
            return new CanonicalIntentSummary
            {
                Kind = HasExplicitScope(request, parsedIntent) ? "InlineEdit" : "RepoModify",
                Confidence = 0.93,
            };
        }

        // A second chance that reads the request's own TaskType instead of the resolved one, and
        // only in execution mode. For example, with resolvedTaskType null, isExecutionMode true
        // and request.TaskType Modify, the result is InlineEdit or RepoModify at 0.90, slightly
        // below the resolved-type branch.
        if (isExecutionMode && request.TaskType is TaskType.Fix or TaskType.Modify or TaskType.Validate or TaskType.Review)
        {
            return new CanonicalIntentSummary
            {
                Kind = HasExplicitScope(request, parsedIntent) ? "InlineEdit" : "RepoModify",
                Confidence = 0.90,
            };
        }

        // General case: the model decides. Exceptions thrown by ClassifyWithLlmAsync propagate
        // unchanged to the caller.
        var intent = await ClassifyWithLlmAsync(request, parsedIntent, prompt, workspaceHasNoSourceFiles, cancellationToken);

        // Safety net: if the model labelled the request as a generic GenerateStandaloneArtifact but
        // it actually names a concrete repository file (e.g. "create WebAPI/Services/Tournament.cs
        // with …"), re-route it to RepoModify so the change is applied to the tree instead of being
        // dumped as a chat artifact.
        if (string.Equals(intent.Kind, "GenerateStandaloneArtifact", StringComparison.OrdinalIgnoreCase)
            && NamesConcreteRepoFile(request, parsedIntent, prompt))
        {
            // The override fires only when the model returned GenerateStandaloneArtifact and
            // NamesConcreteRepoFile finds a file with an extension in a target path, a ranked
            // section or the prompt. Any other kind the model returns is never rewritten here.
            _logger.LogInformation(
                "Overriding GenerateStandaloneArtifact to RepoModify: request names a concrete in-repo file. promptLength={PromptLength}",
                prompt.Length);
            // The override summary keeps only Kind, Confidence and the conversation title; the
            // model's other fields are left at their defaults. Confidence is raised to at least
            // 0.9: a model value of 0.72 becomes 0.9, while 0.97 stays 0.97.
            return new CanonicalIntentSummary
            {
                Kind = "RepoModify",
                Confidence = Math.Max(intent.Confidence, 0.9),
                ModelConversationTitle = intent.ModelConversationTitle,
            };
        }

        // Only the prompt length is logged, never the prompt text, together with the model's kind
        // and confidence.
        _logger.LogInformation(
            "LLM intent classification resolved. promptLength={PromptLength} kind={Kind} confidence={Confidence:0.00}",
            prompt.Length,
            intent.Kind,
            intent.Confidence);

        return intent;
    }

    /// <summary>
    /// Calls the configured LLM provider to produce a structured classification and parses the
    /// response. The unstructured conversation channel carries only the final response, so the
    /// model is asked to return its intent fields as JSON under ResponseFormat.JsonObject.
    /// Transport/availability failures and degraded (empty-payload) responses are surfaced as
    /// <see cref="IntentClassificationUnavailableException"/>.
    /// </summary>
    private async Task<CanonicalIntentSummary> ClassifyWithLlmAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        string prompt,
        bool workspaceHasNoSourceFiles,
        CancellationToken cancellationToken)
    {
        // Builds the paths offered as scopeFiles: request sections first, then parsed-intent
        // sections, with blank paths dropped, duplicates removed ignoring case, and at most 12
        // kept. "src/App.tsx" from the request and "SRC/app.tsx" from the parsed intent count
        // once, and the request's spelling survives because Distinct keeps the first occurrence.
        var codeContext = request.RelevantSections
            .Concat(parsedIntent.RelevantSections)
            .Select(section => section.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToArray();
        // Builds the snippets for scopeContext. Only sections with both a path and content are
        // kept, then the first such section per path ignoring case, at most 6 files, each cut to
        // its first 6000 characters. Empty sections are filtered before grouping, so a path whose
        // first section is empty is still represented by a later section that has content.
        var fileContext = request.RelevantSections
            .Concat(parsedIntent.RelevantSections)
            .Where(section => !string.IsNullOrWhiteSpace(section.Path) && !string.IsNullOrWhiteSpace(section.Content))
            .GroupBy(section => section.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(6)
            .Select(section => new { path = section.Path, snippet = section.Content.Length <= 6000 ? section.Content : section.Content[..6000] })
            .ToArray();
        // Builds the recent turns: only user and assistant messages with content, the last 8 of
        // them, with the role trimmed and lowercased. Each message is cut to its last 4000
        // characters, unlike the file snippets and the opening message, which keep their
        // beginnings. A 5000-character reply therefore loses its first 1000 characters.
        var conversationContext = request.ConversationMessages
            .Where(message => (string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(message.Content))
            .TakeLast(8)
            .Select(message => new
            {
                role = message.Role.Trim().ToLowerInvariant(),
                content = message.Content.Length <= 4000 ? message.Content : message.Content[^4000..],
            })
            .ToArray();

        // Takes the first user message of the conversation even if it is blank. If it is null or
        // whitespace, the request's OriginalInput is used instead, and if that is also blank, the
        // current prompt. The schema uses this message to anchor the conversation title.
        var openingUserMessage = request.ConversationMessages
            .FirstOrDefault(message => string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content;
        if (string.IsNullOrWhiteSpace(openingUserMessage))
        {
            openingUserMessage = string.IsNullOrWhiteSpace(request.OriginalInput) ? prompt : request.OriginalInput;
        }

        // Project memory is cut to its first 8000 characters. A null or shorter value passes
        // through unchanged, and a null value is serialized as JSON null.
        var projectMemory = request.ProjectMemory is { Length: > 8_000 } memory
            ? memory[..8_000]
            : request.ProjectMemory;

        // The whole classification input is one JSON document sent as the user message.
        // Anonymous-type property names become the JSON keys, so renaming one changes what the
        // model sees and must be matched in ClassificationRules and TryParseResponse. currentDate
        // is taken in UTC, so near midnight it can differ from the user's local date. The document
        // filename and path descriptions change wording depending on whether the request has an
        // ArtifactDestination.
        var classificationPrompt = JsonSerializer.Serialize(new
        {
            objective = prompt,
            conversationOpeningUserMessage = openingUserMessage.Length <= 2000
                ? openingUserMessage
                : openingUserMessage[..2000],
            projectMemory,
            currentDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            resolvedTaskType = request.TaskType?.ToString() ?? "<none>",
            scopeHint = request.TargetPath ?? parsedIntent.TargetPath,
            artifactDestination = request.ArtifactDestination is { } artifactDestination
                ? new { artifactDestination.Root, artifactDestination.Categories, artifactDestination.GeneralFile }
                : null,
            // True when the project folder holds no source files.
            workspaceHasNoSourceFiles,
            scopeFiles = codeContext,
            scopeContext = fileContext,
            conversationContext,
            allowedIntents = AllowedIntents,
            classificationRules = ClassificationRules,
            responseSchema = new
            {
                intent = "RepoPlan | RepoModify | RepoScaffold | RunCommand | ArtifactSynthesis | RepoAnalysis | Explain | ExampleOnly | GenerateStandaloneArtifact",
                taskType = "fix | modify | validate | review | plan | generate | null",
                operation = "none | dependency | runCommand | git | pullRequest | issue | migration | deploy | crossRepo | testGeneration | codeReview | securityScan | ciSetup | refactor | documentWrite",
                dependencyPackage = "null, or the exact package name the user named for a dependency operation",
                dependencyOperation = "null | add | remove | upgrade | updateAll | audit",
                dependencyVersion = "null, or the exact version requested by the user",
                changeOperation = "null | modifyMethodBody | addMethod | addClass | addProperty | addImport | updateConfigValue | addTest | modifyMarkupElement | modifyStyleRule | fullFileRewrite | rename | move | refactor",
                continuationMode = "newTask | activeContinuation | narrowedContinuation | artifactUpdate | branchFromPrior | clarificationResponse",
                investigationIntent = "null | localizedFix | bugInvestigation | featureTracing | architecturalAudit | securityAudit | migrationAssessment | repositoryDiscovery",
                implementationScale = "null | small | large",
                verifyByRunningApp = "true | false — true ONLY when the user explicitly asked for the app to be started to check the change",
                changesBehaviour = "null | true | false — false for text-only or explicitly behavior-preserving rename/move/refactor",
                endpointChanged = "null | true | false — true for a backend HTTP endpoint change",
                answerNeedsExecution = "null | true | false — true when answering a repository behaviour question requires exercising real code",
                behaviourSurface = "null | browser | cli — actual user interaction needed to establish the requested behaviour",
                regression = "null | true | false — model-declared need to locate a behavior regression in Git history",
                gitConflictResolution = "null | true | false — model-declared authorization to resolve conflicted file contents",
                openingLine = "one short first-person sentence, specific to this request, saying what you will do first; null when answering in directAnswer",
                conversationTitle = "A descriptive conversation title of 3-5 words (fewer for a simple greeting). Summarize the main goal, anchored in conversationOpeningUserMessage when present; do not copy the prompt or include markdown/quotes. Display metadata only: it must not influence intent or task routing.",
                mayChangeFiles = "true | false — false when the user asked for no changes to be made, and for a behaviour question answered by exercising the code (answerNeedsExecution)",
                fixWithoutFailingTest = "true | false — true ONLY when the user agreed to a fix applied without a failing test first",
                appDepth = "null | poc | full — only for a request to build a NEW app",
                appDetailsStated = "null, or for a NEW app {\"purpose\": true|false, \"features\": true|false, \"stack\": true|false}",
                projectBuildOnly = "null | true | false — only for a request to run something",
                reviewTarget = "null, or for codeReview {\"kind\": \"workingChanges|branch|commits|pullRequest|paths\", \"ref\": null|string, \"paths\": []}",
                testAutomation = "null, or for testGeneration {\"levels\": [\"unit|api|e2e\"], \"targets\": [], \"coverage\": false, \"ci\": false}",
                outputDelivery = "null | chatResponse | workspaceDocument | planThenImplement",
                workspaceDocumentFileName = request.ArtifactDestination == null ? "content-specific .md filename when outputDelivery is workspaceDocument; otherwise null" : "descriptive text-document filename in its chosen format; full destination goes in workspaceDocumentPath",
                workspaceDocumentPath = request.ArtifactDestination == null ? "workspace-relative path of the EXISTING document to update when the user asks to change one, or the path the user named for a NEW document; otherwise null" : "REQUIRED complete workspace-relative path inside artifactDestination.root, in the model-selected category (or generalFile for the general design), for BOTH create and update",
                workspaceDocumentOperation = "create | update when outputDelivery is workspaceDocument and workspaceDocumentPath is set (required when artifactDestination is present); otherwise null. Under that policy workspaceDocumentPath is required for BOTH new and existing documents.",
                resolvedRequest = "the request in full, as the user now means it, when this message only makes sense with the conversation (accepting or picking something the assistant offered or asked); otherwise null",
                reviewDocument = "true | false - true when the document is a technical design, architecture or implementation plan that should be reviewed before it is presented; false for a README, notes, a changelog or other documents; omit when outputDelivery is not workspaceDocument",
                externalCapabilities = new[] { "webSearch | imageGeneration | execution | longRunningProcess; empty when the request needs none of them" },
                confidence = "0.0-1.0",
                disposition = "direct_answer only for an Explain or ExampleOnly request you can answer completely now; orchestrate otherwise",
                directAnswer = new
                {
                    mode = "direct_answer",
                    title = "usually null; a title only when the user asked for a document",
                    blocks = new[]
                    {
                        new
                        {
                            // TryParseDirectAnswer accepts exactly the block types listed in this
                            // string and rejects the whole answer if any block has another type.
                            type = "paragraph is the default and most answers are only paragraphs; heading | narration | code | bullets | numbered_list | note",
                            text = "answer text or code",
                            language = "language for code blocks, otherwise null",
                            title = "optional code block title",
                            description = "optional short description",
                            items = new[] { "list item; use only for list blocks" }
                        }
                    }
                },
                current_understanding = "string — SPEAK to the user (first person, contractions, reacting to what you see) in plain, everyday words and tell them what you just found, the way a colleague would say it out loud while working: ONE sentence, and only one. Hard limit 160 characters — if it is longer, cut it, do not split it. Say the concrete FINDING in terms of what the app does (which screen, which action, what happens to the user's data) and what it MEANS for the problem — whether it explains the symptom, rules something out, or changes where you are looking. Name code (a file, function or value) only when that name is the point, such as the exact cause of a bug or the thing about to change. Be crisp: no preamble, no restating what you just said in other words, no justifying your own process. Never open with throat-clearing like 'I have a clear picture now' or 'Let me dig into this' — lead with the finding itself. A bare label is not enough, but a paragraph is worse. It must DIFFER from your previous line and add new information — never parrot the request back or say generic things like 'gathering context'. This is what the user reads to follow your work, not your private reasoning.",
                action_rationale = "string — SPEAK to the user (first person, contractions): what you're doing next and why it follows from what you just found. ONE short clause. Hard limit 110 characters. Say which part of the app you are checking next and what you expect to learn, in plain words ('checking how the order screen loads its list to see whether it sorts it'). Do not repeat the finding you just stated, do not explain why the step is necessary, do not describe your coverage or process — just the move and what it should tell you.",
            }
        });

        // The prompt record carries two messages. The conversation and file contexts are sent a
        // second time as named sections, and an empty context produces no section because OfType
        // drops the null entries.
        var structuredPrompt = new StructuredPrompt
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "intent.classification.v1",
            Messages =
            [
                new PromptMessage
                {
                    // The system message requires native booleans because TryParseResponse rejects
                    // a reply whose regression or gitConflictResolution value is neither a
                    // boolean, null, nor a string that bool.TryParse accepts.
                    Role = "system",
                    Content = "You classify requests into one canonical intent. Return only JSON matching the supplied schema. Schema strings describe allowed types/values, not literal output: boolean fields MUST be JSON true/false/null, NEVER quoted strings. In particular regression, gitConflictResolution, answerNeedsExecution and mayChangeFiles are native JSON booleans or null. Example: {\"regression\":true,\"gitConflictResolution\":false,\"answerNeedsExecution\":true,\"mayChangeFiles\":false}. Answer in directAnswer (disposition=direct_answer) only when the intent is Explain or ExampleOnly AND you can give the complete answer now, without reading the user's project; otherwise use disposition=orchestrate and directAnswer=null. Never invent new intent names.",
                },
                new PromptMessage
                {
                    Role = "user",
                    Content = classificationPrompt,
                    Sections = new[]
                    {
                        conversationContext.Length == 0 ? null : ContextWindowSection.Of("conversation", JsonSerializer.Serialize(conversationContext)),
                        fileContext.Length == 0 ? null : ContextWindowSection.Of("files", JsonSerializer.Serialize(fileContext)),
                    }.OfType<ContextWindowSection>().ToArray(),
                },
            ],
        };

        // Each classification creates a new provider from the parsed intent's local-model choice,
        // the Structured profile, the request's provider selection and the routing policy's model
        // choice.
        var provider = _providerFactory.Create(LlmProviderSelectionResolver.Resolve(
            parsedIntent.UseLocal,
            LlmExecutionProfile.Structured,
            request.ProviderSelection,
            null,
            _modelRoutingPolicyService.SelectModel(structuredPrompt, parsedIntent)));
        // Timing starts after the provider is created and stops right after the call, so
        // ModelExecutionTimeMs covers only ExecuteAsync.
        var stopwatch = Stopwatch.StartNew();

        LlmProviderResponse response;
        try
        {
            // Requests a JSON-object response so the reply's Payload can be read directly. The
            // routing policy is asked again here for the request's Model field.
            response = await provider.ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Generate,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = structuredPrompt.TemplateId,
                    Messages = structuredPrompt.Messages,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    Profile = LlmExecutionProfile.Structured,
                    Model = _modelRoutingPolicyService.SelectModel(structuredPrompt, parsedIntent),
                },
                cancellationToken);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Managed callers must stop on any exhausted shared-pool response, including an
            // internal classification call issued on the credit user's behalf.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is logged and rethrown as
            // IntentClassificationUnavailableException, with the original as the inner exception.
            // The credits-exhausted catch above is tried first, so that exception leaves
            // unwrapped, and the filter lets OperationCanceledException propagate as itself.
            stopwatch.Stop();
            _logger.LogWarning(ex, "LLM intent classification call failed.");
            throw new IntentClassificationUnavailableException(ex.Message, ex);
        }

        // A call that succeeds but whose reply cannot be parsed into an allowed intent also
        // becomes IntentClassificationUnavailableException, this time with no inner exception.
        // Callers therefore see one exception type for both kinds of failure.
        stopwatch.Stop();
        // Degraded responses (transport succeeded but produced no payload/content) are surfaced as
        // a deterministic unmet-guarantee signal, never silently substituted with the fallback intent.
        return TryParseResponse(response, stopwatch.ElapsedMilliseconds)
            ?? throw new IntentClassificationUnavailableException("the model's reply could not be read as a classification.", null);
    }

    /// <summary>
    /// Static and free of I/O, so replies can be parsed without a model. Returns null for an
    /// unusable reply: no JSON, no string intent, an unreadable regression or
    /// gitConflictResolution, or an intent outside AllowedIntents. Every other field is optional
    /// and degrades to null, "none" or a default rather than rejecting the reply.
    /// </summary>
    internal static CanonicalIntentSummary? TryParseResponse(LlmProviderResponse response, long executionTimeMs = 0)
    {
        // Tool-calling models (Kimi's web search, notably) leave unrelated narration in TextContent,
        // and a malformed reply also costs an operator the model's own rationale. Use the payload
        // when it is a JSON object; otherwise read TextContent as JSON too - accepting it only when
        // it is an object carrying the canonical intent, so ordinary prose is never treated as one.
        JsonElement payload;
        // Payload is used whenever it is already a JSON object, and TextContent is then ignored
        // even if it also holds JSON.
        if (response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            payload = response.Payload;
        }
        else if (!string.IsNullOrWhiteSpace(response.TextContent))
        {
            try
            {
                // Clone copies the root out of the document. This is required because the using
                // declaration disposes the document at the end of the block, and elements of a
                // disposed JsonDocument cannot be read.
                using var textDocument = JsonDocument.Parse(response.TextContent);
                payload = textDocument.RootElement.Clone();
            }
            catch
            {
                // Text that is not valid JSON, such as plain prose, yields null instead of an
                // exception.
                return null;
            }
        }
        else
        {
            return null;
        }

        // The intent must be a JSON string. A number, null or missing intent rejects the reply
        // before any other field is read.
        if (!payload.TryGetProperty("intent", out var intentElement) ||
            intentElement.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        // A value for these flags that cannot be read as a boolean or null rejects the classification.
        foreach (var fieldName in new[] { "regression", "gitConflictResolution" })
        {
            // Rejects, for example, "regression": "yes" or "regression": 1, because neither is a
            // JSON boolean, null, or a string ModelBool can read. "regression": "true" passes
            // because ModelBool reads it as true, and an absent field is accepted.
            if (payload.TryGetProperty(fieldName, out var field) &&
                field.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False or System.Text.Json.JsonValueKind.Null) &&
                ModelBool(payload, fieldName) is null)
            {
                return null;
            }
        }

        // The intent is trimmed and matched against AllowedIntents ignoring case, so " explain "
        // passes. Kind keeps the model's own spelling ("explain"), not the list's; the later
        // comparisons ignore case, so they still match.
        var intent = intentElement.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(intent) || !AllowedIntents.Contains(intent, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only a JSON number counts, clamped to 0..1: 1.4 becomes 1 and -0.2 becomes 0. A missing
        // value, or a string such as "0.8", falls back to 0.5.
        var confidence = payload.TryGetProperty("confidence", out var confidenceElement) &&
                         confidenceElement.ValueKind == System.Text.Json.JsonValueKind.Number &&
                         confidenceElement.TryGetDouble(out var confidenceValue)
            ? Math.Clamp(confidenceValue, 0, 1)
            : FallbackIntentConfidence;

        CanonicalIntentDirectAnswer? directAnswer = null;
        // A direct answer is read only when all three conditions hold: the intent is Explain or
        // ExampleOnly, disposition is "direct_answer" ignoring case, and a directAnswer property
        // exists. For any other intent, a supplied directAnswer is discarded.
        var disposition = payload.TryGetProperty("disposition", out var dispositionElement) &&
                          dispositionElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? dispositionElement.GetString()?.Trim()
            : null;
        if ((string.Equals(intent, "ExampleOnly", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(intent, "Explain", StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(disposition, "direct_answer", StringComparison.OrdinalIgnoreCase) &&
            payload.TryGetProperty("directAnswer", out var directAnswerElement))
        {
            // Any malformed block makes the whole direct answer null, so the summary carries
            // either a complete answer or none, never a partial one.
            directAnswer = TryParseDirectAnswer(directAnswerElement);
        }

        // An unknown taskType string becomes null, and so does a non-string value.
        TaskType? modelTaskType = payload.TryGetProperty("taskType", out var taskTypeElement) &&
                                  taskTypeElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? ParseModelTaskType(taskTypeElement.GetString())
            : null;
        // A missing or non-string operation becomes "none", the same value an unrecognized name
        // normalizes to.
        var operation = payload.TryGetProperty("operation", out var operationElement) &&
                        operationElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeOperation(operationElement.GetString())
            : "none";
        // Investigation intent and implementation scale are optional. Unknown strings become null
        // instead of rejecting the reply.
        var investigationIntent = payload.TryGetProperty("investigationIntent", out var investigationElement) &&
                                  investigationElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeInvestigationIntent(investigationElement.GetString())
            : null;
        var implementationScale = payload.TryGetProperty("implementationScale", out var scaleElement) &&
                                  scaleElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeImplementationScale(scaleElement.GetString())
            : null;
        // Each ModelBool field accepts a JSON bool or a "true"/"false" string and is otherwise
        // null. Null therefore means the model gave no usable value, not false.
        var modelVerifyByRunningApp = ModelBool(payload, "verifyByRunningApp");
        // The opening line is flattened to a single line, and a string made only of line breaks
        // becomes null.
        var openingLine = payload.TryGetProperty("openingLine", out var openingLineElement) &&
                          openingLineElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? OneLine(openingLineElement.GetString())
            : null;
        var modelChangesBehaviour = ModelBool(payload, "changesBehaviour");
        var modelMayChangeFiles = ModelBool(payload, "mayChangeFiles");
        var modelFixWithoutFailingTest = ModelBool(payload, "fixWithoutFailingTest");
        var modelAnswerNeedsExecution = ModelBool(payload, "answerNeedsExecution");
        // Only the exact lowercase strings "browser" and "cli" are kept. Case matters here, unlike
        // most other fields, so "Browser" becomes null.
        var behaviourSurface = payload.TryGetProperty("behaviourSurface", out var surfaceElement)
                               && surfaceElement.ValueKind == System.Text.Json.JsonValueKind.String
                               && surfaceElement.GetString() is "browser" or "cli"
            ? surfaceElement.GetString()
            : null;
        // Behaviour that must be watched through a browser or terminal implies exercising the
        // code, so answerNeedsExecution is forced to true even when the model said false.
        if (behaviourSurface is "browser" or "cli")
        {
            modelAnswerNeedsExecution = true;
        }
        var modelRegression = ModelBool(payload, "regression");
        // Locating a regression also needs execution, so a true regression likewise overrides a
        // model false for answerNeedsExecution.
        if (modelRegression == true)
        {
            modelAnswerNeedsExecution = true;
        }
        // A reply that needs execution cannot be answered directly, so any direct answer parsed
        // above is dropped. This runs after the surface and regression adjustments, so either of
        // those also clears the answer.
        if (modelAnswerNeedsExecution == true)
        {
            directAnswer = null;
        }
        // appDepth is trimmed and lowercased, then kept only if it is "poc" or "full". "Full "
        // becomes "full", and "prototype" becomes null.
        var modelAppDepth = payload.TryGetProperty("appDepth", out var appDepthElement)
                            && appDepthElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? appDepthElement.GetString()?.Trim().ToLowerInvariant() switch
            {
                "poc" => "poc",
                "full" => "full",
                _ => null,
            }
            : null;
        // Only a JSON object is kept. Its three flags are read one by one with ModelBool when the
        // summary is built, so a single missing or unreadable flag becomes null on its own.
        var modelAppDetailsStated = payload.TryGetProperty("appDetailsStated", out var appDetailsElement)
                                    && appDetailsElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? appDetailsElement
            : (System.Text.Json.JsonElement?)null;
        // Read here because the read-only adjustment for RunCommand below tests it for an explicit
        // false.
        var modelProjectBuildOnly = ModelBool(payload, "projectBuildOnly");
        // Review target and test scope are always read, but they reach the summary only when the
        // operation is codeReview or testGeneration respectively.
        var modelReviewTarget = ReadReviewTarget(payload);
        var modelTestAutomation = ReadTestAutomation(payload);
        // Delivery names are matched ignoring case and returned in canonical casing. Anything else
        // becomes null.
        var modelOutputDelivery = payload.TryGetProperty("outputDelivery", out var outputDeliveryElement)
                                  && outputDeliveryElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeOutputDelivery(outputDeliveryElement.GetString())
            : null;
        // The filename, path, resolved request and dependency package share one rule: the string
        // is trimmed, and an empty result becomes null, so "   " is treated as absent.
        var modelWorkspaceDocumentFileName = payload.TryGetProperty("workspaceDocumentFileName", out var documentNameElement)
                                             && documentNameElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? documentNameElement.GetString()?.Trim() is { Length: > 0 } validDocumentName ? validDocumentName : null
            : null;
        var modelWorkspaceDocumentPath = payload.TryGetProperty("workspaceDocumentPath", out var documentPathElement)
                                         && documentPathElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? documentPathElement.GetString()?.Trim() is { Length: > 0 } validDocumentPath ? validDocumentPath : null
            : null;
        var modelResolvedRequest = payload.TryGetProperty("resolvedRequest", out var resolvedRequestElement)
                                   && resolvedRequestElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? resolvedRequestElement.GetString()?.Trim() is { Length: > 0 } resolved ? resolved : null
            : null;
        // An unrecognized continuation mode becomes null, and so does a non-string value.
        var modelContinuationMode = payload.TryGetProperty("continuationMode", out var continuationElement)
                                    && continuationElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeContinuationMode(continuationElement.GetString())
            : null;
        // Change operations come back in PascalCase, unlike the camelCase continuation modes read
        // just above.
        var modelChangeOperation = payload.TryGetProperty("changeOperation", out var changeOpElement)
                                   && changeOpElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? NormalizeChangeOperation(changeOpElement.GetString())
            : null;
        // The package name is kept as given apart from trimming. It is not tied to the operation,
        // so it is kept even when the operation is not dependency.
        var modelDependencyPackage = payload.TryGetProperty("dependencyPackage", out var dependencyElement)
                                     && dependencyElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? dependencyElement.GetString()?.Trim() is { Length: > 0 } dependency ? dependency : null
            : null;
        var modelGitConflictResolution = ModelBool(payload, "gitConflictResolution");

        // A regression overrides whatever specialized operation the model chose, routing the work
        // as ordinary with operation "none".
        if (modelRegression == true)
        {
            operation = "none";
        }

        // A RepoAnalysis that needs execution is made read-only regardless of the mayChangeFiles
        // value the model sent. The comparison ignores case, so a model spelling of "repoanalysis"
        // is covered too.
        if (modelAnswerNeedsExecution == true &&
            string.Equals(intent, FallbackIntentKind, StringComparison.OrdinalIgnoreCase))
        {
            modelMayChangeFiles = false;
        }

        // A RunCommand whose projectBuildOnly is explicitly false is made read-only. A null
        // projectBuildOnly leaves mayChangeFiles as the model sent it.
        if (modelProjectBuildOnly == false && string.Equals(intent, RunCommandIntentKind, StringComparison.OrdinalIgnoreCase))
        {
            modelMayChangeFiles = false;
        }

        // This runs after the two read-only adjustments, so a false from either one blocks the
        // reroute: a RunCommand with projectBuildOnly=false and gitConflictResolution=true stays
        // RunCommand. Otherwise, including when mayChangeFiles is null, the reply becomes
        // RepoModify with TaskType Fix, operation "none" and no direct answer, whatever intent the
        // model picked.
        if (modelGitConflictResolution == true && modelMayChangeFiles != false)
        {
            operation = "none";
            intent = "RepoModify";
            modelTaskType = TaskType.Fix;
            directAnswer = null;
        }

        // The dependency operation must parse as an enum name and match that name apart from case,
        // so a numeric string such as "2" is rejected even though Enum.TryParse accepts it.
        // endpointChanged accepts only JSON booleans. Token counts and time are floored at zero.
        // When codeReview or testGeneration is chosen without an object, reviewTarget and
        // testAutomation default to workingChanges and a unit-only scope.
        return new CanonicalIntentSummary
        {
            Kind = intent,
            Confidence = confidence,
            DirectAnswer = directAnswer,
            ModelTaskType = modelTaskType,
            ExternalCapability = ParseExternalCapability(payload),
            Operation = operation,
            DependencyPackage = modelDependencyPackage,
            ModelDependencyOperation = payload.TryGetProperty("dependencyOperation", out var modelDependencyOperation) &&
                                       modelDependencyOperation.ValueKind == System.Text.Json.JsonValueKind.String &&
                                       Enum.TryParse<Core.Agent.Dependencies.DependencyOperationKind>(modelDependencyOperation.GetString(), ignoreCase: true, out var parsedDependencyOperation) &&
                                       Enum.GetName(parsedDependencyOperation)?.Equals(modelDependencyOperation.GetString(), StringComparison.OrdinalIgnoreCase) == true
                ? parsedDependencyOperation
                : null,
            ModelDependencyVersion = payload.TryGetProperty("dependencyVersion", out var modelDependencyVersion) &&
                                     modelDependencyVersion.ValueKind == System.Text.Json.JsonValueKind.String
                ? modelDependencyVersion.GetString()?.Trim()
                : null,
            ModelInvestigationIntent = investigationIntent,
            ModelImplementationScale = implementationScale,
            ModelVerifyByRunningApp = modelVerifyByRunningApp,
            ModelChangesBehaviour = modelChangesBehaviour,
            ModelAnswerNeedsExecution = modelAnswerNeedsExecution,
            ModelBehaviourSurface = behaviourSurface,
            ModelRegression = modelRegression,
            ModelGitConflictResolution = modelGitConflictResolution,
            ModelEndpointChanged = payload.TryGetProperty("endpointChanged", out var endpointElement) &&
                                   endpointElement.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? endpointElement.GetBoolean()
                : null,
            ModelOpeningLine = openingLine,
            ModelConversationTitle = payload.TryGetProperty("conversationTitle", out var conversationTitleElement) &&
                                     conversationTitleElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? Core.Agent.Persistence.ConversationTitles.Normalize(conversationTitleElement.GetString())
                : null,
            ModelMayChangeFiles = modelMayChangeFiles,
            ModelFixWithoutFailingTest = modelFixWithoutFailingTest,
            ModelAppDepth = modelAppDepth,
            ModelAppPurposeStated = modelAppDetailsStated is { } details ? ModelBool(details, "purpose") : null,
            ModelAppFeaturesStated = modelAppDetailsStated is { } featureDetails ? ModelBool(featureDetails, "features") : null,
            ModelAppStackStated = modelAppDetailsStated is { } stackDetails ? ModelBool(stackDetails, "stack") : null,
            ModelProjectBuildOnly = modelProjectBuildOnly,
            ModelReviewTarget = operation == "codeReview"
                ? modelReviewTarget ?? new ReviewTarget("workingChanges", null, System.Array.Empty<string>())
                : null,
            ModelTestAutomation = operation == "testGeneration"
                ? modelTestAutomation ?? new TestAutomationScope(new[] { "unit" }, System.Array.Empty<string>(), false, false)
                : null,
            ModelOutputDelivery = modelOutputDelivery,
            ModelWorkspaceDocumentFileName = modelWorkspaceDocumentFileName,
            ModelWorkspaceDocumentPath = modelWorkspaceDocumentPath,
            ModelWorkspaceDocumentOperation = payload.TryGetProperty("workspaceDocumentOperation", out var documentOperationElement) &&
                                              documentOperationElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? documentOperationElement.GetString()?.Trim().ToLowerInvariant()
                : null,
            ModelResolvedRequest = modelResolvedRequest,
            ModelReviewDocument = ModelBool(payload, "reviewDocument"),
            ModelContinuationMode = modelContinuationMode,
            ModelChangeOperation = modelChangeOperation,
            ModelTotalTokens = Math.Max(0, response.TotalTokens),
            ModelPromptTokens = Math.Max(0, response.PromptTokens),
            ModelCompletionTokens = Math.Max(0, response.CompletionTokens),
            ModelExecutionTimeMs = Math.Max(0, executionTimeMs),
        };
    }

    /// <summary>
    /// Trims the value and matches the three delivery names ignoring case, returning the canonical
    /// spelling. " WORKSPACEDOCUMENT" gives "workspaceDocument"; null or anything else gives null.
    /// </summary>
    internal static string? NormalizeOutputDelivery(string? value)
        => value?.Trim() switch
        {
            var delivery when string.Equals(delivery, "chatResponse", StringComparison.OrdinalIgnoreCase) => "chatResponse",
            var delivery when string.Equals(delivery, "workspaceDocument", StringComparison.OrdinalIgnoreCase) => "workspaceDocument",
            var delivery when string.Equals(delivery, "planThenImplement", StringComparison.OrdinalIgnoreCase) => "planThenImplement",
            _ => null,
        };

    /// <summary>
    /// Reads the what-you-need-to-look-up flags off a classification payload, whichever of its two
    /// shapes is used: the <c>externalCapabilities</c> array that tells the routing layer what to
    /// attach, or the older <c>externalCapability</c> scalar. Exposed so the parsing can be pinned
    /// without spending an LLM call.
    /// </summary>
    internal static ExternalCapabilityNeed ParseExternalCapabilityForTests(JsonElement payload)
        => ParseExternalCapability(payload);

    /// <summary>
    /// When the array form is present it alone decides, even if it is empty and a scalar
    /// externalCapability is also sent. The scalar is read only when there is no array.
    /// </summary>
    private static ExternalCapabilityNeed ParseExternalCapability(JsonElement payload)
    {
        // Read the `externalCapabilities` array the schema describes, and fall back to the older
        // scalar `externalCapability` for payloads written before it was split.
        if (payload.TryGetProperty("externalCapabilities", out var capabilities) &&
            capabilities.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Each entry goes through ParseOne and is combined with bitwise OR, so ["webSearch",
            // "execution"] yields WebSearch | Execution. A non-string entry is passed as null,
            // which ParseOne maps to None.
            var combined = ExternalCapabilityNeed.None;
            foreach (var entry in capabilities.EnumerateArray())
            {
                combined |= ParseOne(entry.ValueKind == System.Text.Json.JsonValueKind.String
                    ? entry.GetString()
                    : null);
            }

            return combined;
        }

        // The scalar form maps a single value through the same ParseOne. A missing or non-string
        // scalar gives None.
        return payload.TryGetProperty("externalCapability", out var capability) &&
               capability.ValueKind == System.Text.Json.JsonValueKind.String
            ? ParseOne(capability.GetString())
            : ExternalCapabilityNeed.None;
    }

    /// <summary>
    /// Names are trimmed and lowercased before matching, so "WebSearch" and " websearch " give the
    /// same flag. "both" maps to the Both member, and an unknown name maps to None.
    /// </summary>
    private static ExternalCapabilityNeed ParseOne(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "websearch" => ExternalCapabilityNeed.WebSearch,
            "longrunningprocess" => ExternalCapabilityNeed.LongRunningProcess,
            "imagegeneration" => ExternalCapabilityNeed.ImageGeneration,
            "execution" => ExternalCapabilityNeed.Execution,
            "both" => ExternalCapabilityNeed.Both,
            _ => ExternalCapabilityNeed.None,
        };

    /// <summary>Maps the model's taskType vocabulary to the canonical TaskType enum, or null.</summary>
    internal static TaskType? ParseModelTaskType(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "fix" => TaskType.Fix,
            "modify" => TaskType.Modify,
            "validate" => TaskType.Validate,
            "review" => TaskType.Review,
            "plan" => TaskType.Plan,
            "generate" => TaskType.Generate,
            _ => null,
        };

    /// <summary>Reads a boolean the model may return as a JSON bool or an "true"/"false" string; null when absent/invalid.</summary>
    internal static bool? ModelBool(JsonElement payload, string name)
    {
        // A missing property returns null, the same as an unreadable value, so callers cannot tell
        // absence from a bad value.
        if (!payload.TryGetProperty(name, out var element))
        {
            return null;
        }

        // Strings are trimmed and passed to bool.TryParse, which ignores case, so " TRUE " reads
        // as true. "yes", the number 1 or an object all read as null.
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.String when bool.TryParse(element.GetString()?.Trim(), out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// Reads the review target the model filled in: which kind of code to review, an optional ref
    /// and the paths named. Null when the model sent no object.
    /// </summary>
    internal static ReviewTarget? ReadReviewTarget(JsonElement payload)
    {
        // Only an object is read. A string or array reviewTarget counts as absent, and the caller
        // then substitutes workingChanges when the operation is codeReview.
        if (!payload.TryGetProperty("reviewTarget", out var element) || element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // Kind names match case-sensitively. A missing kind, or an unrecognized one such as
        // "Branch" with a capital, becomes "workingChanges".
        var kind = element.TryGetProperty("kind", out var kindElement) && kindElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? kindElement.GetString() switch
            {
                "branch" => "branch",
                "commits" => "commits",
                "pullRequest" => "pullRequest",
                "paths" => "paths",
                _ => "workingChanges",
            }
            : "workingChanges";
        // The ref may be a string or a number. A number keeps its JSON text form, so a pull
        // request given as 42 becomes "42". A blank ref becomes null.
        var reference = element.TryGetProperty("ref", out var refElement)
                        && refElement.ValueKind is System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Number
            ? refElement.ToString().Trim()
            : null;
        // Paths are whatever non-blank strings the array holds, trimmed. A missing paths array
        // gives an empty list.
        return new ReviewTarget(kind, string.IsNullOrWhiteSpace(reference) ? null : reference, Strings(element, "paths"));
    }

    /// <summary>
    /// Reads the test automation scope: which levels to generate, what to aim them at, and whether to
    /// also measure coverage and wire the suite into CI. Null when the model sent no usable object.
    /// </summary>
    internal static TestAutomationScope? ReadTestAutomation(JsonElement payload)
    {
        // Uses the same shape check as ReadReviewTarget. When this returns null and the operation
        // is testGeneration, the caller substitutes a unit-only scope.
        if (!payload.TryGetProperty("testAutomation", out var element) || element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // Levels are matched case-sensitively and de-duplicated, so ["unit", "E2E", "unit"]
        // becomes ["unit"].
        var levels = Strings(element, "levels")
            .Select(level => level switch
            {
                "unit" => "unit",
                "api" => "api",
                "e2e" => "e2e",
                _ => null,
            })
            .OfType<string>()
            .Distinct()
            .ToArray();
        // When no level survives, the scope falls back to ["unit"]. coverage and ci are true only
        // for a JSON true, so the string "true" counts as false here, unlike the ModelBool fields.
        return new TestAutomationScope(
            levels.Length == 0 ? ["unit"] : levels,
            Strings(element, "targets"),
            element.TryGetProperty("coverage", out var coverage) && coverage.ValueKind == System.Text.Json.JsonValueKind.True,
            element.TryGetProperty("ci", out var ci) && ci.ValueKind == System.Text.Json.JsonValueKind.True);
    }

    /// <summary>
    /// Returns an empty array instead of null for a missing or non-array property, so callers can
    /// use the result directly.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return System.Array.Empty<string>();
        }

        // Non-string and blank entries are skipped without rejecting the list, and the kept
        // entries are trimmed.
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            .Select(item => item.GetString()!.Trim())
            .ToArray();
    }

    /// <summary>Maps the model's operation vocabulary to the canonical operation key: a known value passes through, "testAutomation" maps to testGeneration, anything else becomes "none".</summary>
    internal static string NormalizeOperation(string? value)
    {
        // Null or blank input means ordinary work, "none".
        var raw = value?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return "none";
        }

        // Accepts "testAutomation" as another name for testGeneration; "testAutomation" itself is
        // not in KnownOperations.
        if (string.Equals(raw, "testAutomation", StringComparison.OrdinalIgnoreCase))
        {
            return "testGeneration";
        }

        // TryGetValue returns the set's stored spelling, so "CODEREVIEW" comes back as
        // "codeReview". An unknown name becomes "none", never null.
        return KnownOperations.TryGetValue(raw, out var normalized) ? normalized : "none";
    }

    /// <summary>
    /// Accepts only "large" or "small" after trimming and lowercasing. Anything else, such as
    /// "medium", becomes null.
    /// </summary>
    internal static string? NormalizeImplementationScale(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "large" => "large",
            "small" => "small",
            _ => null,
        };

    /// <summary>
    /// Input is matched ignoring case and returned in PascalCase: "addmethod" and "AddMethod" both
    /// give "AddMethod". Unknown or blank input gives null.
    /// </summary>
    internal static string? NormalizeChangeOperation(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "modifymethodbody" => "ModifyMethodBody",
            "addmethod" => "AddMethod",
            "addclass" => "AddClass",
            "addproperty" => "AddProperty",
            "addimport" => "AddImport",
            "updateconfigvalue" => "UpdateConfigValue",
            "addtest" => "AddTest",
            "modifymarkupelement" => "ModifyMarkupElement",
            "modifystylerule" => "ModifyStyleRule",
            "fullfilerewrite" => "FullFileRewrite",
            "rename" => "Rename",
            "move" => "Move",
            "refactor" => "Refactor",
            _ => null,
        };

    /// <summary>
    /// Maps the model's continuation-mode value to its canonical key.
    /// Unknown or missing values become null.
    /// </summary>
    internal static string? NormalizeContinuationMode(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "newtask" => "newTask",
            "activecontinuation" => "activeContinuation",
            "narrowedcontinuation" => "narrowedContinuation",
            "artifactupdate" => "artifactUpdate",
            "branchfromprior" => "branchFromPrior",
            "clarificationresponse" => "clarificationResponse",
            _ => null,
        };

    /// <summary>Maps an investigation-intent value to its canonical value, or null when unknown/empty.</summary>
    internal static string? NormalizeInvestigationIntent(string? value)
    {
        var raw = value?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Uses the same TryGetValue normalization as operations, but an unknown value becomes null
        // instead of a placeholder.
        return KnownInvestigationIntents.TryGetValue(raw, out var normalized) ? normalized : null;
    }

    private static string? OneLine(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? null
            : string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                is { Length: > 0 } line ? line : null;

    /// <summary>
    /// Builds the answer all-or-nothing. A bad block, no blocks, an oversize total, or a mode other
    /// than direct_answer each return null, so the caller never keeps a partly read answer.
    /// </summary>
    private static CanonicalIntentDirectAnswer? TryParseDirectAnswer(JsonElement element)
    {
        // The answer must be an object that holds a blocks array. A bare string or a missing
        // blocks property returns null.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("blocks", out var blocksElement) ||
            blocksElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // These are the seven types named in the schema's type string, matched ignoring case. The
        // stored block keeps the model's own spelling of its type.
        var allowedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "heading",
            "paragraph",
            "narration",
            "code",
            "bullets",
            "numbered_list",
            "note",
        };
        var blocks = new List<CanonicalResponseBlock>();
        var totalLength = 0;
        // Only the first 24 blocks are considered. Extra blocks are dropped silently, whereas a
        // bad block among the first 24 rejects the whole answer.
        foreach (var blockElement in blocksElement.EnumerateArray().Take(24))
        {
            // A block that is not an object, or has no string type, rejects the whole answer.
            if (blockElement.ValueKind != JsonValueKind.Object ||
                !blockElement.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var type = typeElement.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(type) || !allowedTypes.Contains(type))
            {
                return null;
            }

            var text = ReadOptionalString(blockElement, "text");
            // Items are the non-blank string entries of the array, trimmed and capped at 20 per
            // block, with non-string entries skipped. A non-array items value leaves items null.
            string[]? items = blockElement.TryGetProperty("items", out var itemsElement) &&
                              itemsElement.ValueKind == JsonValueKind.Array
                ? itemsElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()?.Trim())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .Take(20)
                    .ToArray()
                : null;
            // Each block needs visible content, either text or at least one item. A heading with
            // neither rejects the answer.
            if (string.IsNullOrWhiteSpace(text) && (items is null || items.Length == 0))
            {
                return null;
            }

            // The running total adds text and item lengths across all blocks. For example, three
            // blocks of 7000 characters reach 21000 on the third block, which passes 20000 and
            // rejects the whole answer.
            totalLength += (text?.Length ?? 0) + (items?.Sum(item => item.Length) ?? 0);
            if (totalLength > 20_000)
            {
                return null;
            }

            // Style is read if the model sends it, though the schema offers no style field.
            // Language, title and description become null when they are absent or not strings.
            blocks.Add(new CanonicalResponseBlock
            {
                Type = type,
                Text = text,
                Language = ReadOptionalString(blockElement, "language"),
                Title = ReadOptionalString(blockElement, "title"),
                Description = ReadOptionalString(blockElement, "description"),
                Style = ReadOptionalString(blockElement, "style"),
                Items = items,
            });
        }

        // An empty blocks array produces no answer.
        if (blocks.Count == 0)
        {
            return null;
        }

        // A missing or blank mode is accepted as direct_answer, and any other mode rejects the
        // answer. The returned Mode is always the literal "direct_answer".
        var mode = ReadOptionalString(element, "mode");
        return !string.IsNullOrWhiteSpace(mode) &&
               !string.Equals(mode, "direct_answer", StringComparison.OrdinalIgnoreCase)
            ? null
            : new CanonicalIntentDirectAnswer
            {
                Mode = "direct_answer",
                Title = ReadOptionalString(element, "title"),
                Blocks = blocks,
            };
    }

    /// <summary>
    /// Returns the trimmed string, or null for a missing or non-string property. An empty string
    /// stays empty rather than becoming null.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString()?.Trim();
    }

    /// <summary>
    /// True when the request or its context names a concrete repository file (a dotted token with
    /// an extension, e.g. <c>WebAPI/Services/Foo.cs</c>). Used to keep otherwise-generic requests
    /// anchored to the repository tree; it is independent of how the request is worded.
    /// </summary>
    internal static bool NamesConcreteRepoFile(AgentRequest request, AgentIntent parsedIntent, string prompt)
    {
        // Target paths are checked first. Any path ending in a 1–6 character alphanumeric
        // extension counts, so "Program.cs" qualifies without a folder, unlike the prompt pattern
        // below.
        if (HasExtension(request.TargetPath) || HasExtension(parsedIntent.TargetPath))
        {
            return true;
        }

        // Ranked section paths from either the request or the parsed intent are checked the same
        // way, and one match is enough.
        if (request.RelevantSections.Any(section => HasExtension(section.Path)) ||
            parsedIntent.RelevantSections.Any(section => HasExtension(section.Path)))
        {
            return true;
        }

        // The prompt must contain a slash before the extension. "create
        // WebAPI/Services/Tournament.cs with" matches, but "update README.md" does not, so a bare
        // file name in the text alone does not trigger the override. A null prompt is treated as
        // empty.
        return RepoFilePathPattern.IsMatch(prompt ?? string.Empty);
    }

    /// <summary>
    /// The extension must end the string. "src/app.tsx" matches, and so does "archive.tar.gz"
    /// through ".gz"; "src/app" and "notes.markdown", whose extension has eight characters, do not.
    /// </summary>
    internal static bool HasExtension(string? path)
        => !string.IsNullOrWhiteSpace(path) && Regex.IsMatch(path, @"\.[A-Za-z0-9]{1,6}$");

    /// <summary>
    /// True when the request already carries concrete scope — a target path, ranked file sections,
    /// or an IDE editor-context action — so a modification intent can be classified as an
    /// <c>InlineEdit</c>. When there is no concrete scope the intent falls back to
    /// <c>RepoModify</c>.
    /// </summary>
    private static bool HasExplicitScope(AgentRequest request, AgentIntent parsedIntent)
    {
        // Request-level scope is checked first. A target path, or any ranked section with a path,
        // is enough with no extension required, so a folder such as "src/components" counts.
        if (!string.IsNullOrWhiteSpace(request.TargetPath) ||
            request.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)))
        {
            return true;
        }

        // Falls back to the parsed intent's scope. An IDE action alone, with no path anywhere,
        // also counts as explicit scope and yields InlineEdit.
        return !string.IsNullOrWhiteSpace(parsedIntent.TargetPath) ||
               parsedIntent.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)) ||
               parsedIntent.IdeAction is not null;
    }

}
