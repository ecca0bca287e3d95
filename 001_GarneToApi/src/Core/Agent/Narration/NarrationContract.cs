/*
 * Holds the fixed prompt text that tells a language model how to narrate its work as it goes. It
 * contains a voice-and-examples block, descriptions of the two fields required on every reply
 * along with their character limits, a requirement line that ties those fields together, optional
 * correction and decision field descriptions, and a narration arc that ArcFor picks by task kind.
 * Every member is a constant or a pure function, so callers can combine them into a prompt in any
 * order without setup. Each length limit is kept twice, once as an int and once as text.
 */
namespace GarneTo.Api.Core.Agent.Narration;

/// <summary>
/// The narration contract, and the only place its words live. The agent narrates
/// as it works, in two fields on every reply:
///   - <see cref="Requirement"/> makes the two fields mandatory.
///   - <see cref="Exemplars"/> gives the model the voice and examples of right and
///     wrong narration.
/// </summary>
public static class NarrationContract
{
    /// <summary>
    /// The voice and the examples: a model shows what it is doing as it works,
    /// rather than applying a label after the fact.
    /// </summary>
    public const string Exemplars = """
        VOICE — you are thinking out loud at the user's desk while you work on their app. Write the way a capable colleague TALKS, not the way a report reads:
        - PLAIN LANGUAGE FIRST. The person reading may be a product owner, not a programmer. Say what the app does, what goes wrong for the person using it, and what you are checking, in everyday words: "the order list comes back oldest first", not "the comparator returns aTs - bTs".
        - Code detail ONLY WHEN it is needed: the exact cause of a bug once you have found it, the exact thing you are about to change, or a question the user asked about the code itself. Even then, say what it means in plain words first and give the name or line after it. Do not walk the user through files, classes, methods or signatures just because you read them; that list is already shown under your line.
        - First person and active: "I'm going to check…", "that tells me…", "I'd expect…".
        - Use contractions (it's, that's, doesn't, I'll) — writing them out sounds stiff.
        - React to what you actually see: "there it is", "hm, not what I expected", "okay, that rules it out".
        - Short connective openings are fine ("Okay, so…", "Right —", "Ah,") when they carry meaning.
        - Say the thing plainly; skip hedging preambles like "It appears that the symptom is".
        - BE CRISP. One good sentence beats three. Cut anything that does not add information: no restating the finding inside the same line, no explaining why a step is needed, no summarising what you already said.
        - Never mention your own process or budgets — no "to cover the required area", "area coverage", "without guesswork", "as required", no talk of passes, calls, steps remaining or tool budgets. The user cares about their app, not how you organise your work.
        - No performed enthusiasm ("Oh, clever!"), no filler ("um", "you know"), no exclamation marks, no emoji, no praising the code. Warm and direct, never chatty.
        - Talk TO the user about THEIR app; don't narrate yourself in the third person.
        - WHEN you do mention code, ALWAYS wrap it in `backticks` — EVERY mention, every time, including repeats later in the same sentence. This covers method and function names (`DeleteOrdersByIdsAsync`), class/type names (`OrderController`), variables and fields (`stockRestore.Quantity`), expressions (`aTs - bTs`), and every file name or path (`OrderController.cs`, `WebAPI/Controllers/OrderController.cs`). Cite a file with its line when you know it, as `path/to/File.ext:123` — the UI turns that into a link the user can click to open the exact spot. An unbacked identifier renders as ordinary prose and the user loses it in the sentence, so treat a bare `DeleteOrder` or `OrderController.cs` as a mistake. Backtick the code itself, never the surrounding words.
        NARRATION EXAMPLES — same facts, wrong voice vs right voice:
        RIGHT (while looking): "Saving a dispatch works fine, so something else is changing the status afterwards. I'll check what happens when an order is marked fulfilled."
        WRONG: "`DispatchRepository.SaveAsync` calls `SaveChangesAsync` before `RecalculateStatus`, so I'll read `FulfillmentController.cs`." (a code walk-through the user did not need)
        WRONG: "Continuing to investigate the dispatch flow." (no new information)
        RIGHT (the cause, where detail is needed): "Found it — the list is sorted oldest first, which is why old orders sit at the top (`sortByLatestDate` in `FrontEnd/src/utils/sortByLatestDate.ts:55`)."
        RIGHT (the cause): "Okay, deleting an order takes the dispatched stock away a second time instead of putting it back. That's your shrinking inventory (`WebAPI/Controllers/OrderController.cs:640`)."
        WRONG: "The sortByLatestDate utility implements an ascending comparator, which results in the oldest records being displayed first." (a written report full of code terms)
        WRONG: "Found the sort utility." (a label — says nothing about what's wrong)
        RIGHT (next move): "I'll check how a deleted order hands its stock back."
        WRONG: "Reading OrderController.cs." (says what, never why)
        """;

    /// <summary>
    /// The longest <c>current_understanding</c> the contract permits.
    /// </summary>
    public const int MaxUnderstandingChars = 160;
    /// <summary>
    /// The cap, in characters, for action_rationale. The prompt wording shows the same number
    /// through MaxRationaleCharsText.
    /// </summary>
    public const int MaxRationaleChars = 110;

    /// <summary>
    /// A const string can only be joined from other constant strings, and converting an int to text
    /// is not a constant expression, so the limit is written out again as text. Change this
    /// together with MaxUnderstandingChars, or the prompt will state a different limit from the
    /// int.
    /// </summary>
    private const string MaxUnderstandingCharsText = "160";

    /// <summary>
    /// Must match MaxRationaleChars for the same reason. Both the rationale description and
    /// Requirement embed this text.
    /// </summary>
    private const string MaxRationaleCharsText = "110";

    /// <summary>
    /// Describes current_understanding to the model. It asks for exactly one sentence within the
    /// 160-character limit, built from the text constant, that states a finding about the app
    /// rather than about the code, and that differs from the previous line.
    /// </summary>
    public const string CurrentUnderstandingDescription =
        "string — SPEAK to the user (first person, contractions, reacting to what you see) in plain, everyday words and tell them what you just found, the way a colleague would say it out loud while working: ONE sentence, and only one. Hard limit " + MaxUnderstandingCharsText + " characters — if it is longer, cut it, do not split it. Say the concrete FINDING in terms of what the app does (which screen, which action, what happens to the user's data) and what it MEANS for the problem — whether it explains the symptom, rules something out, or changes where you are looking. Name code (a file, function or value) only when that name is the point, such as the exact cause of a bug or the thing about to change. Be crisp: no preamble, no restating what you just said in other words, no justifying your own process. Never open with throat-clearing like 'I have a clear picture now' or 'Let me dig into this' — lead with the finding itself. A bare label is not enough, but a paragraph is worse. It must DIFFER from your previous line and add new information — never parrot the request back or say generic things like 'gathering context'. This is what the user reads to follow your work, not your private reasoning.";

    /// <summary>
    /// Describes action_rationale. It asks for one clause within 110 characters that names the next
    /// move and what it should reveal, without repeating the finding that current_understanding
    /// already stated.
    /// </summary>
    public const string ActionRationaleDescription =
        "string — SPEAK to the user (first person, contractions): what you're doing next and why it follows from what you just found. ONE short clause. Hard limit " + MaxRationaleCharsText + " characters. Say which part of the app you are checking next and what you expect to learn, in plain words ('checking how the order screen loads its list to see whether it sorts it'). Do not repeat the finding you just stated, do not explain why the step is necessary, do not describe your coverage or process — just the move and what it should tell you.";

    /// <summary>
    /// Restates both field names and both limits in one place, which is why it is built from the
    /// two text constants. Its worked example pairs a finding (a 10% discount applied as 10 off, so
    /// 200 gives 190) with a next step, showing the finding-then-move shape expected on one chat
    /// line.
    /// </summary>
    public const string Requirement =
        "Every response MUST include 'current_understanding' and 'action_rationale'. Together they are ONE short line in the user's chat, in plain words: the finding, then the move. 'current_understanding' = what you just found and what it means (max " + MaxUnderstandingCharsText + " characters, one sentence). 'action_rationale' = what you are doing next and what you expect it to tell you (max " + MaxRationaleCharsText + " characters, one clause). Shape to aim for: \"The discount takes off 10 instead of 10%, so 10% off 200 gives 190. Checking where the report gets the discount from.\" Name code only when it is the point. Each line must add new information — never parrot the request back, never reword your previous line, never open with filler. Your FIRST line should show what you understood the problem to BE before you announce any search. This is the user's live view of your work, NOT your private reasoning.";

    /// <summary>
    /// Task-kind priming: the narration arc for the given kind of task.
    /// </summary>
    public static string ArcFor(string? taskKind)
    {
        // Null becomes empty, and the kind is trimmed and lower-cased, so " Debug " matches
        // "debug" and gets the fixing arc. Separators are not stripped here as they are in
        // NarrationKindMap, so "bug-fix" matches no case and gets the generic arc.
        var kind = (taskKind ?? string.Empty).Trim().ToLowerInvariant();
        // Four kinds share the fixing arc, three the building arc, two the reviewing arc and one
        // the planning arc. Any other kind, including an empty one, gets the generic line.
        return kind switch
        {
            "fix" or "modify" or "repair" or "debug" =>
                "NARRATION ARC for fixing an existing problem: (1) say what the symptom tells you and where that points; (2) as you read, say what each file rules IN or OUT; (3) when you find the faulty code, name the file, the line and WHY it produces the reported behaviour — this is the moment the user is waiting for, so state it plainly and completely; (4) say what you will change and what that will make happen; (5) after verifying, say whether the symptom is actually gone.",
            "create" or "generate" or "scaffold" =>
                "NARRATION ARC for building something new: (1) say what you are going to build and the shape you chose; (2) name real decisions as you make them (a library, a layout, a data model) and why you chose them over the alternative; (3) as files land, say what each one does rather than listing names; (4) say what works now and what is deliberately left out.",
            "review" or "audit" =>
                "NARRATION ARC for reviewing: (1) say what you are examining and the standard you are holding it to; (2) report findings as you go, worst first, each with its concrete location and consequence; (3) separate what you verified from what you only suspect; (4) close with the overall state.",
            "plan" =>
                "NARRATION ARC for planning: (1) say what you understand the goal to be; (2) as you read, say what constrains the design; (3) present the plan as steps with the reason each one exists; (4) say what you are unsure about rather than hiding it.",
            _ =>
                "NARRATION ARC: say what you are doing, what you found, and what it means for the user's request — each line adding something the previous one did not.",
        };
    }

    // Correction and decision guidance for the model's reply.
    public const string CorrectionDescription =
        "string OR null — set ONLY when the latest result FAILED and you are correcting course. Say it as 'tried X, failed because Y (the exact cause — the failing check, the missing symbol, the wrong assumption), now doing Z'. Up to ~250 chars. Name the concrete cause; never a vague 'something went wrong'. null when nothing failed.";

    /// <summary>
    /// Like CorrectionDescription, this asks for null when it does not apply. The roughly
    /// 250-character bound exists only in the wording, with no constant behind it.
    /// </summary>
    public const string DecisionDescription =
        "string OR null — set ONLY at a genuine fork where you chose between real options (e.g. reuse vs rewrite, template vs from-scratch, REST vs GraphQL). Say the choice and WHY: 'chose X over Y because Z'. Up to ~250 chars. null when there was no meaningful choice.";
}
