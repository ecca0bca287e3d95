using GarneTo.Api.Core.Agent.Prompts;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// The prompt that writes a conversation's rolling summary.
///
/// The point of summarising instead of trimming is that nothing is dropped
/// silently: every item cites the entries it came from, so anything the
/// summary omitted is still findable. The citation is what makes the summary
/// a table of contents for the history rather than a replacement for it.
///
/// "pinned" exists because of what a bare summary loses: the user's own
/// standing instructions. A rule quoted verbatim costs no more than a
/// paraphrase and is not lost.
/// </summary>
public static class ConversationSummaryPrompt
{
    /// <summary>
    /// The JSON shape in TemplateText and OutputSchema name the same eight keys; a key renamed in
    /// one must be renamed in the other.
    /// </summary>
    public static PromptTemplate Template { get; } = new()
    {
        Id = "conversation.summary",
        Version = new PromptVersion(1, 0),
        Purpose = "summary",
        OutputSchema = "{goals,pinned,decisions,facts,done,pending,open,entities}",
        TemplateText = """
            You compress a coding-assistant conversation so the assistant can continue it without losing anything that
            matters. Every item you write MUST cite the entry ids it came from. Do not invent anything. Keep exact
            identifiers verbatim (file paths, line numbers, symbol names, ids, numbers, quoted user wording).

            Return only this JSON:
            {
              "goals":      [{"text": "...", "cites": [12, 15]}],
              "pinned":     [{"text": "<the user's own instruction/constraint/preference, quoted verbatim>", "cites": [3]}],
              "decisions":  [{"text": "<what was decided>", "why": "<reason given>", "cites": [20]}],
              "facts":      [{"text": "<established fact, e.g. root cause at File.cs:663>", "status": "confirmed|proposed", "cites": [31]}],
              "done":       [{"text": "<work completed, files changed>", "cites": [40]}],
              "pending":    [{"text": "<work still owed>", "cites": [44]}],
              "open":       [{"text": "<open question>", "cites": [45]}],
              "entities":   [{"name": "<file|symbol|id>", "cites": [12, 31]}]
            }

            "pinned" is for anything the user asked to ALWAYS hold (e.g. "never reset my repo", "use deepseek only",
            "test-first"). If a previous summary is given, carry its items forward unless later entries supersede them;
            say which entry superseded it in "why".
            """
    };
}
