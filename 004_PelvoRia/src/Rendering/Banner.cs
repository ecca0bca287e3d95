/*
 * Builds the startup banner text. Enabled decides whether any banner appears, and Render returns
 * one of three things: an empty string, a one-line compact header for widths below 96, or the full
 * banner. The full banner is a nine-row mark beside block lettering, then a centred version line
 * and a rule. Colour is chosen per mark cell by mapping its diagonal position through Gradient,
 * which blends the same three Theme.BannerGradient stops that InlineMark uses. Every non-empty
 * result ends with Environment.NewLine.
 */
using System.Text;

namespace PelvoRia.Rendering;

public sealed record BannerOptions(
    string Version,
    int Width = 100,
    bool Color = true,
    bool Ascii = false,
    ColorDepth Depth = ColorDepth.Ansi256,
    bool OutputIsTerminal = true,
    bool Quiet = false,
    bool Json = false,
    bool NoColorEnvironment = false,
    bool Ci = false);

public static class Banner
{
    private const int FullWidth = 96;
    private const string Tagline = "Your AI software development companion";
    private const string Reset = "\u001b[0m";

    /// <summary>
    /// All five conditions must hold: output goes to a terminal, and none of quiet, JSON, a
    /// no-colour environment or CI is set. Otherwise Render returns an empty string.
    /// </summary>
    public static bool Enabled(BannerOptions options)
        => options.OutputIsTerminal && !options.Quiet && !options.Json && !options.NoColorEnvironment && !options.Ci;

    public static string Render(BannerOptions options)
    {
        if (!Enabled(options))
            return string.Empty;

        var width = Math.Max(1, options.Width);
        // Control characters are dropped and the version is capped at 80 characters, so the
        // version cannot add line breaks or escape sequences to the layout.
        var version = new string(options.Version.Where(c => !char.IsControl(c)).Take(80).ToArray());
        var colored = options.Color && options.Depth != ColorDepth.None;
        var dot = options.Ascii ? '#' : '●';

        if (width < FullWidth)
        {
            var compact = $"> GarneTo CLI v{version}";
            compact = compact[..Math.Min(compact.Length, width)];
            // The inline mark takes three columns plus a space, so the coloured form needs at
            // least 4 columns and cuts the text to width - 4; narrower output falls back to the
            // plain form.
            if (colored && width >= 4)
            {
                var colorCompact = $"GarneTo CLI v{version}";
                colorCompact = colorCompact[..Math.Min(colorCompact.Length, width - 4)];
                return $"{InlineMark(options.Ascii, options.Depth)} {Theme.Foreground(Theme.BannerStrong, options.Depth)}{colorCompact}{Reset}{Environment.NewLine}";
            }

            return compact + Environment.NewLine;
        }

        var lines = new List<string>();
        var first = Mark[0].IndexOf('#');
        // Scales the diagonal so the first cell of row 0 (column 6) maps to 0 and the last cell of
        // row 8 (column 11) maps to 1: span = 8 + 0.15 * 5 = 8.75.
        var diagonalSpan = Mark.Length - 1 + 0.15 * (Mark[^1].LastIndexOf('#') - first);
        for (var row = 0; row < Mark.Length; row++)
        {
            var builder = new StringBuilder();
            for (var column = 0; column < Mark[row].Length; column++)
            {
                if (Mark[row][column] == '.')
                {
                    builder.Append(' ');
                    continue;
                }

                if (colored)
                {
                    // Rows dominate and columns add a slight tilt: row 4, column 17 gives (4 +
                    // 0.15 * 11) / 8.75 ≈ 0.65; the clamp keeps the value inside the gradient's
                    // range.
                    var progress = (row + 0.15 * (column - first)) / diagonalSpan;
                    builder.Append(Theme.Foreground(Gradient(Math.Clamp(progress, 0, 1)), options.Depth));
                }
                builder.Append(dot);
            }

            builder.Append("  ");
            if (colored)
                builder.Append(Theme.Foreground(Theme.BannerStrong, options.Depth));
            // Each glyph needs one string per mark row (9), or this indexing throws; letters are
            // separated by one space and drawn with the mark's dot character.
            builder.Append(string.Join(' ', "GarneTo".Select(letter => Glyphs[letter][row].Replace('#', dot).Replace('.', ' '))).TrimEnd());
            if (colored)
                builder.Append(Reset);

            lines.Add(builder.ToString().TrimEnd());
        }

        // Cutting to 96 keeps Centered's padding non-negative even for an 80-character version;
        // with version 1.2.3 the text is 61 characters and gets (96 - 61) / 2 = 17 leading spaces.
        lines.Add(Centered($"GarneTo CLI v{version}  |  {Tagline}"[..Math.Min($"GarneTo CLI v{version}  |  {Tagline}".Length, FullWidth)], colored, options.Depth));
        lines.Add(colored
            ? Theme.Foreground(Theme.BannerMuted, options.Depth) + new string(options.Ascii ? '-' : '─', FullWidth) + Reset
            : new string(options.Ascii ? '-' : '─', FullWidth));

        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// Colours three arrows with gradient stops 0, 1 and 2, so the stop list needs at least three
    /// entries; the trailing reset is left off when depth is None.
    /// </summary>
    public static string InlineMark(bool ascii, ColorDepth depth) =>
        string.Concat(Enumerable.Range(0, 3).Select(index =>
            Theme.Foreground(Theme.BannerGradient[index], depth) + (ascii ? ">" : "▶"))) +
        (depth == ColorDepth.None ? string.Empty : Reset);

    private static string Centered(string text, bool color, ColorDepth depth)
        => new string(' ', (FullWidth - text.Length) / 2) + (color
            ? Theme.Foreground(Theme.BannerMuted, depth) + text + Reset
            : text);

    /// <summary>
    /// Splits progress at 0.5: below it blends stop 0 into stop 1, otherwise stop 1 into stop 2,
    /// rescaled to 0..1 within the half. For example, 0.65 blends stops 1 and 2 at t = 0.3, and
    /// each channel is rounded.
    /// </summary>
    private static RgbColor Gradient(double progress)
    {
        var lower = Theme.BannerGradient[progress < 0.5 ? 0 : 1];
        var upper = Theme.BannerGradient[progress < 0.5 ? 1 : 2];
        var t = progress < 0.5 ? progress * 2 : (progress - 0.5) * 2;
        static byte Blend(byte a, byte b, double amount) => (byte)Math.Round(a + ((b - a) * amount));
        return new RgbColor(Blend(lower.R, upper.R, t), Blend(lower.G, upper.G, t), Blend(lower.B, upper.B, t));
    }

    private static readonly string[] Mark =
    [
        "......######......",
        ".......######.....",
        "........######....",
        "######...######...",
        "#######...########",
        "######...######...",
        "........######....",
        ".......######.....",
        "......######......"
    ];

    private static readonly IReadOnlyDictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
    {
        ['S'] = ".#####./##...##/##...../.#####./.....##/##...##/.#####./......./.......".Split('/'),
        ['u'] = "......./......./##...##/##...##/##...##/##...##/.######/......./.......".Split('/'),
        ['p'] = "......./......./######./##...##/##...##/######./##...../##...../##.....".Split('/'),
        ['e'] = "......./......./.#####./##...##/#######/##...../.######/......./.......".Split('/'),
        ['r'] = "....../....../##.###/###.../##..../##..../##..../....../......".Split('/'),
        ['D'] = "######./##...##/##...##/##...##/##...##/##...##/######./......./.......".Split('/'),
        ['v'] = "......./......./##...##/##...##/.##.##./.##.##./..###../......./.......".Split('/'),
        ['A'] = "..###../.##.##./##...##/#######/##...##/##...##/##...##/......./.......".Split('/'),
        ['I'] = "#####/.###./.###./.###./.###./.###./#####/...../.....".Split('/'),
        ['G'] = ".#####./##...##/##...../##..###/##...##/##...##/.#####./......./.......".Split('/'),
        ['a'] = "......./......./.#####./.....##/.######/##...##/.######/......./.......".Split('/'),
        ['n'] = "......./......./######./##...##/##...##/##...##/##...##/......./.......".Split('/'),
        ['T'] = "#######/..###../..###../..###../..###../..###../..###../......./.......".Split('/'),
        ['o'] = "......./......./.#####./##...##/##...##/##...##/.#####./......./.......".Split('/')
    };
}
