namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

/// <summary>
/// Tells whether a matched span starts or ends inside an identifier, which would make a search
/// fragment split a word ("count" inside "accountId").
/// </summary>
public static class AnchorBoundary
{
    public sealed record WordCut(bool AtStart, string Word);

    /// <summary>The word the span cuts into, or null when both of its ends sit on word boundaries.</summary>
    public static WordCut? CutWord(string content, int index, int length)
    {
        if (length <= 0)
        {
            return null;
        }

        var end = index + length;
        if (index > 0 && IsWordChar(content[index - 1]) && IsWordChar(content[index]))
        {
            return new WordCut(true, WordAround(content, index));
        }

        if (end < content.Length && IsWordChar(content[end - 1]) && IsWordChar(content[end]))
        {
            return new WordCut(false, WordAround(content, end - 1));
        }

        return null;
    }

    public static string Explain(WordCut cut)
        => $"{(cut.AtStart ? "starts" : "ends")} inside the word '{cut.Word}'; include the whole word in the search text.";

    private static bool IsWordChar(char value) => char.IsLetterOrDigit(value) || value is '_' or '$';

    private static string WordAround(string content, int position)
    {
        var start = position;
        while (start > 0 && IsWordChar(content[start - 1])) start--;
        var end = position;
        while (end < content.Length && IsWordChar(content[end])) end++;
        return content[start..end];
    }
}
