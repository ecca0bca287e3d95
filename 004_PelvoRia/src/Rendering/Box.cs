/*
 * Draws a titled frame as a list of lines, each with a border and one space of padding on both
 * sides around an inner area. The inner area is width - 4 but never below 20. Titles or body lines
 * wider than the inner area are not cut and push past the right border.
 */
namespace PelvoRia.Rendering;

public static class Box
{
    public static int InnerWidth(int width) => Math.Max(20, width - 4);

    public static IReadOnlyList<string> Render(Theme theme, string title, ThemeRole border, IReadOnlyList<string> body, int width)
    {
        var innerWidth = InnerWidth(width);
        var rule = theme.BoxHorizontal[0];
        var titleText = $" {title} ";
        var spacesAfterTitle = Math.Max(1, innerWidth + 1 - Theme.VisibleLength(titleText));
        var lines = new List<string>
        {
            theme.Style(theme.BoxTopLeft + theme.BoxHorizontal, border) + titleText + theme.Style(new string(rule, spacesAfterTitle) + theme.BoxTopRight, border)
        };
        var vertical = theme.Style(theme.BoxVertical, border);
        foreach (var line in body)
        {
            var padding = new string(' ', Math.Max(0, innerWidth - Theme.VisibleLength(line)));
            lines.Add($"{vertical} {line}{padding} {vertical}");
        }
        lines.Add(theme.Style(theme.BoxBottomLeft + new string(rule, innerWidth + 2) + theme.BoxBottomRight, border));
        return lines;
    }
}
