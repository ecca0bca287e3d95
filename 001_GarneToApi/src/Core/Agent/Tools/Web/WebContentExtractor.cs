using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Converts fetched page content into something a model can read without spending
/// its context budget on markup. For HTML it strips scripts/styles, head data and
/// tags, decodes entities and collapses whitespace; it also extracts the title.
/// Other text content only has its whitespace collapsed.
/// </summary>
public static class WebContentExtractor
{
    private static readonly RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    /// <summary>
    /// The backreference requires the closing tag to match the opening one; lazy matching stops at
    /// the first such close.
    /// </summary>
    private static readonly Regex ScriptStyle = new("<(script|style|noscript|template|svg)\\b[^>]*>.*?</\\1>", Opts);
    private static readonly Regex HeadBlock = new("<head\\b[^>]*>.*?</head>", Opts);
    private static readonly Regex Comments = new("<!--.*?-->", Opts);
    private static readonly Regex TitleTag = new("<title\\b[^>]*>(.*?)</title>", Opts);
    private static readonly Regex BlockBreak = new("</(p|div|section|article|header|footer|li|ul|ol|tr|table|h[1-6]|br|blockquote|pre)\\s*>|<br\\s*/?>", Opts);
    private static readonly Regex Tags = new("<[^>]+>", Opts);
    private static readonly Regex ManyBlankLines = new("\\n{3,}", Opts);
    private static readonly Regex TrailingSpaces = new("[ \\t]+\\n", Opts);

    /// <summary>
    /// Extracts a readable title and a cleaned plain-text representation.
    /// </summary>
    public static ExtractedContent Extract(string content, bool looksLikeHtml)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new ExtractedContent(string.Empty, string.Empty);
        }

        // Content not flagged as HTML but containing '<' is still treated as HTML.
        if (!looksLikeHtml && !content.Contains('<'))
        {
            return new ExtractedContent(string.Empty, Collapse(content));
        }

        var title = string.Empty;
        var titleMatch = TitleTag.Match(content);
        if (titleMatch.Success)
        {
            // The title is read from the raw content, before the head block holding it is removed.
            title = Collapse(WebUtility.HtmlDecode(titleMatch.Groups[1].Value)).Trim();
        }

        var text = content;
        // Order matters: head, scripts and comments go before tag stripping so their inner text is
        // dropped too, and block ends become line breaks before the remaining tags turn into
        // spaces.
        text = HeadBlock.Replace(text, " ");
        text = ScriptStyle.Replace(text, " ");
        text = Comments.Replace(text, " ");
        text = BlockBreak.Replace(text, "\n");
        text = Tags.Replace(text, " ");
        // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" stays as literal text.
        text = WebUtility.HtmlDecode(text);
        text = Collapse(text);

        return new ExtractedContent(title, text);
    }

    /// <summary>Truncates text to a maximum length, preferring a clean ending.</summary>
    public static string Truncate(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
        {
            return text;
        }

        // Looks for the last line break at or before maxChars, searching backwards.
        var cut = text.LastIndexOf('\n', Math.Min(maxChars, text.Length - 1));
        // A break in the first half (or none, giving -1) is discarded and a hard cut at maxChars
        // used; with maxChars 1000 a break at 300 is ignored.
        if (cut < maxChars / 2)
        {
            cut = maxChars;
        }

        // The note reports the characters removed after the cut point, counting those trimmed as
        // trailing whitespace.
        return text[..cut].TrimEnd() + $"\n\n… (truncated — {text.Length - cut} more characters not shown)";
    }

    private static string Collapse(string text)
    {
        var builder = new StringBuilder(text.Length);
        // Normalises CRLF and lone CR to LF so lines split the same way for any line ending.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = Regex.Replace(raw, "[ \\t\\f\\v\u00A0]+", " ").Trim();
            builder.Append(line).Append('\n');
        }

        var result = builder.ToString();
        result = TrailingSpaces.Replace(result, "\n");
        // Runs of three or more newlines become one blank line.
        result = ManyBlankLines.Replace(result, "\n\n");
        return result.Trim();
    }

    public sealed record ExtractedContent(string Title, string Text);
}
