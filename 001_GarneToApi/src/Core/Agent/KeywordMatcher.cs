/*
 * Checks whether text contains a keyword that starts on a word boundary, so "log" matches "the
 * log" but not "catalog". Only the start is checked, so "logs" still matches. Null or empty text
 * or keyword gives false. ContainsAny stops at the first keyword that matches.
 */
namespace GarneTo.Api.Core.Agent;

public static class KeywordMatcher
{
    public static bool ContainsKeyword(
        string? text,
        string? keyword,
        StringComparison comparison = StringComparison.OrdinalIgnoreCase)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(keyword))
        {
            return false;
        }

        // If a keyword starts with a non-alphanumeric character, such as ".cs", there is no
        // boundary check and the first occurrence wins.
        var keywordStartsWithWordCharacter = char.IsLetterOrDigit(keyword[0]);
        var searchStart = 0;

        while (searchStart < text.Length)
        {
            var matchIndex = text.IndexOf(keyword, searchStart, comparison);
            if (matchIndex < 0)
            {
                return false;
            }

            var startsAtBoundary = !keywordStartsWithWordCharacter || matchIndex == 0 || !char.IsLetterOrDigit(text[matchIndex - 1]);
            if (startsAtBoundary)
            {
                return true;
            }

            // Advancing by one lets later occurrences be tried. In "catalog log", the match at 4
            // is rejected and the match at 8 is accepted.
            searchStart = matchIndex + 1;
        }

        return false;
    }

    public static bool ContainsAny(
        string? text,
        IEnumerable<string> keywords,
        StringComparison comparison = StringComparison.OrdinalIgnoreCase)
    {
        foreach (var keyword in keywords)
        {
            if (ContainsKeyword(text, keyword, comparison))
            {
                return true;
            }
        }

        return false;
    }
}
