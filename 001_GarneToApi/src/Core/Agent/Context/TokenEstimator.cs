/*
 * Approximates token counts by dividing character length by a fixed characters-per-token ratio
 * picked by content kind. The overloads sum these estimates over collections.
 */
namespace GarneTo.Api.Core.Agent.Context;

public static class TokenEstimator
{
    private const double CharPerTokenEnglish = 4.0;
    private const double CharPerTokenCode = 3.0;
    private const double CharPerTokenStructured = 2.0;

    public static int Estimate(string content, ContentKind kind = ContentKind.English)
    {
        if (string.IsNullOrEmpty(content)) return 0;

        // Any kind other than Code or Structured, including values not listed, falls back to the
        // English ratio of 4.
        var ratio = kind switch
        {
            ContentKind.Code => CharPerTokenCode,
            ContentKind.Structured => CharPerTokenStructured,
            _ => CharPerTokenEnglish,
        };

        // Fractions round up, and non-empty text always costs at least one token. For example, 10
        // characters of code give ceil(10/3) = 4, and 10 characters of structured text give 5.
        return Math.Max(1, (int)Math.Ceiling(content.Length / ratio));
    }

    public static int Estimate(IEnumerable<string> items, ContentKind kind = ContentKind.English)
    {
        return items.Sum(item => Estimate(item, kind));
    }

    /// <summary>
    /// A positive precomputed EstimatedTokens is used as is. Zero or a negative value falls back to
    /// estimating Content as English.
    /// </summary>
    public static int Estimate(IEnumerable<ContextItem> items)
    {
        return items.Sum(item => item.EstimatedTokens > 0 
            ? item.EstimatedTokens 
            : Estimate(item.Content, ContentKind.English));
    }

    public static int Estimate(IEnumerable<(string Content, ContentKind Kind)> items)
    {
        return items.Sum(item => Estimate(item.Content, item.Kind));
    }
}
