/*
 * Decides how console output looks: which glyphs to draw, in plain ASCII or Unicode, and which
 * ANSI escape codes colour each role or badge. Style and Badge normalize text first, so in ASCII
 * mode the text they pass carries no non-ASCII characters, and they add escapes only when colour
 * is on. Role and badge colours are fixed 24-bit sequences built once from hex strings, while
 * Foreground maps any colour to a chosen depth. VisibleLength strips the same SGR and OSC 8
 * sequences that Style and Link add, so callers can measure padding.
 */
using System.Text.RegularExpressions;

namespace PelvoRia.Rendering;

public readonly record struct RgbColor(byte R, byte G, byte B);

public sealed class Theme
{
    const string Reset = "\u001b[0m";
    /// <summary>
    /// ASCII mode uses a four-frame rotating line spinner; Unicode mode uses ten braille frames.
    /// </summary>
    public Theme(bool color, bool ascii) { Color = color; Ascii = ascii; SpinnerFrames = ascii ? ["-", "\\", "|", "/"] : ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"]; }
    public bool Color { get; }
    public bool Ascii { get; }
    public string PhaseMarker => Ascii ? "*" : "●";
    public string ResultMarker => Ascii ? "|" : "⎿";
    public string SuccessMarker => Ascii ? "+" : "✓";
    public string FailureMarker => Ascii ? "x" : "✗";
    public string EditMarker => Ascii ? "~" : "✎";
    public string BranchMarker => Ascii ? ">" : "↪";
    public string Ellipsis => Ascii ? "..." : "…";
    public string BoxTopLeft => Ascii ? "+" : "╭";
    public string BoxTopRight => Ascii ? "+" : "╮";
    public string BoxBottomLeft => Ascii ? "+" : "╰";
    public string BoxBottomRight => Ascii ? "+" : "╯";
    public string BoxHorizontal => Ascii ? "-" : "─";
    public string BoxVertical => Ascii ? "|" : "│";
    public IReadOnlyList<string> SpinnerFrames { get; }
    /// <summary>
    /// Empty text is returned bare even with colour on, so no lone escape pair is emitted.
    /// </summary>
    public string Style(string text, ThemeRole role) { text = Normalize(text); return !Color || text.Length is 0 ? text : Codes[role] + text + Reset; }
    /// <summary>
    /// Coloured badges pad the label with one space on each side inside the escape; plain badges
    /// use brackets, for example "[RUN]".
    /// </summary>
    public string Badge(string label, BadgeKind kind) { label = Normalize(label); return Color ? BadgeCodes[kind] + " " + label + " " + Reset : '[' + label + ']'; }

    // Width of an ASCII badge: the label and its two brackets.
    public static int BadgeWidth(string label) => label.Length + 2;

    /// <summary>
    /// Matches SGR sequences ending in 'm' and OSC 8 hyperlink sequences ending in ESC backslash,
    /// the two forms this class emits.
    /// </summary>
    static readonly Regex Escapes = new("\x1b\\[[0-9;]*m|\x1b\\]8;;[^\x1b]*\x1b\\\\", RegexOptions.Compiled);

    // Visible column count of a rendered string, ignoring its invisible escape
    // sequences. Only valid for strings with no Unicode display-width pitfalls.
    public static int VisibleLength(string text) => Escapes.Replace(text, string.Empty).Length;

    /// <summary>
    /// Init-only and false by default, so links appear only when a caller opts in and colour is
    /// also on.
    /// </summary>
    public bool Hyperlinks { get; init; }

    // An OSC 8 hyperlink to a file, degrading to the plain text when colour or
    // hyperlinks are off.
    public string Link(string text, string absolutePath)
    {
        if (!Color || !Hyperlinks) return text;
        // Uri turns an absolute path into a file URI, which the terminal opens when the link is
        // clicked.
        var uri = new Uri(absolutePath).AbsoluteUri;
        return $"\u001b]8;;{uri}\u001b\\{text}\u001b]8;;\u001b\\";
    }

    /// <summary>
    /// Unicode mode uses the minus sign rather than a hyphen.
    /// </summary>
    public string Minus => Ascii ? "-" : "−";

    // In ASCII mode, known glyphs map to ASCII stand-ins and any other
    // non-ASCII character becomes '?'.
    public string Normalize(string text)
    {
        if (!Ascii) return text;
        var b = new System.Text.StringBuilder(text.Length);
        // Iterates UTF-16 chars, so a character outside the BMP becomes two '?' in ASCII mode; "✓
        // done" becomes "+ done".
        foreach (var c in text)
            b.Append(c switch
            {
                '●' => '*', '⏺' => '>', '⎿' => '|', '✓' => '+', '✗' => 'x', '✎' => '~',
                '·' => '-', '≈' => '~', '–' or '—' or '−' => '-', '↪' => '>',
                '“' or '”' => '"', '‘' or '’' => '\'',
                _ => c <= 127 ? c : '?'
            });
        return b.ToString();
    }

    // Foreground escape for a colour at a depth: true colour as is, otherwise
    // the nearest colour of the xterm-256 palette.
    public static string Foreground(RgbColor color, ColorDepth depth)
    {
        if (depth == ColorDepth.None) return string.Empty;
        // True colour writes the components directly; every other non-None depth falls through to
        // the 256-colour search.
        if (depth == ColorDepth.TrueColor) return $"\u001b[38;2;{color.R};{color.G};{color.B}m";
        // xterm-256: greyscale 232-255, colour cube 16-231 (levels 0,95,135,175,215,255).
        static int Level(int i) => i == 0 ? 0 : 55 + i * 40;
        var best = 16;
        var bestDistance = int.MaxValue;
        // Scans all 240 candidates from 16 to 255 by squared RGB distance; the strict comparison
        // keeps the lower index on ties.
        for (var candidate = 16; candidate < 256; candidate++)
        {
            int red, green, blue;
            if (candidate >= 232)
            {
                // Greyscale steps by 10 from 8, so 232 is grey 8 and 255 is grey 238.
                var ramp = 8 + (candidate - 232) * 10;
                red = green = blue = ramp;
            }
            else
            {
                // Pure red (255,0,0) lands on index 180, whose digits 5,0,0 give levels 255,0,0,
                // so candidate 196 wins at distance zero.
                var index = candidate - 16;
                (red, green, blue) = (Level(index / 36), Level(index / 6 % 6), Level(index % 6));
            }
            var distance = (red - color.R) * (red - color.R) + (green - color.G) * (green - color.G) + (blue - color.B) * (blue - color.B);
            if (distance < bestDistance) (best, bestDistance) = (candidate, distance);
        }
        return $"\u001b[38;5;{best}m";
    }

    // One role escape in 24-bit colour, optionally bold and with an optional
    // background.
    static string Escape(bool bold, string foreground, string? background = null) => "\u001b[" + (bold ? "1;" : string.Empty) + Rgb(38, foreground) + (background is null ? string.Empty : ';' + Rgb(48, background)) + "m";
    /// <summary>
    /// Parses the hex value and splits it into bytes, for example "#102030" on layer 38 gives
    /// "38;2;16;32;48"; layer 48 is the background.
    /// </summary>
    static string Rgb(int layer, string hex) { var value = Convert.ToInt32(hex.TrimStart('#'), 16); return $"{layer};2;{(value >> 16) & 255};{(value >> 8) & 255};{value & 255}"; }

    /// <summary>
    /// Built once per process; Style indexes it by role whenever colour is on.
    /// </summary>
    static readonly IReadOnlyDictionary<ThemeRole, string> Codes = new Dictionary<ThemeRole, string>
    {
        [ThemeRole.Phase] = Escape(false, "#6CA8FF"),
        [ThemeRole.Cause] = Escape(false, "#4C8DFF"),
        [ThemeRole.Path] = Escape(false, "#75B9E8"),
        [ThemeRole.Muted] = Escape(false, "#66717F"),
        [ThemeRole.Spinner] = Escape(false, "#4C8DFF"),
        [ThemeRole.SpinnerWaiting] = Escape(false, "#DDB35F"),
        [ThemeRole.Status] = Escape(false, "#9CA6B3"),
        [ThemeRole.Success] = Escape(false, "#62C99A"),
        [ThemeRole.SuccessStrong] = Escape(true, "#62C99A"),
        [ThemeRole.Failure] = Escape(false, "#E56F72"),
        [ThemeRole.Warning] = Escape(false, "#DDB35F"),
        [ThemeRole.Added] = Escape(false, "#70C695"),
        [ThemeRole.Removed] = Escape(false, "#DF7A7A"),
        [ThemeRole.DiffAdded] = Escape(false, "#70C695", "#16241D"),
        [ThemeRole.DiffRemoved] = Escape(false, "#DF7A7A", "#2A181A"),
        [ThemeRole.DiffContext] = Escape(false, "#9CA6B3"),
        [ThemeRole.Edit] = Escape(false, "#A79FE6"),
        [ThemeRole.Code] = Escape(false, "#72C3D4"),
        [ThemeRole.Emphasis] = Escape(true, "#E8ECF2"),
        [ThemeRole.Border] = Escape(false, "#2B3440"),
        [ThemeRole.CauseBorder] = Escape(false, "#4C8DFF"),
        [ThemeRole.PhaseBorder] = Escape(false, "#3B556B"),
        [ThemeRole.PlanBorder] = Escape(false, "#3B556B"),
        [ThemeRole.ApprovalBorder] = Escape(false, "#B58A3C"),
        [ThemeRole.ApprovalTitle] = Escape(true, "#E2B85F")
    };

    // The banner's own palette.
    public static IReadOnlyList<RgbColor> BannerGradient { get; } = [new(56, 198, 242), new(46, 107, 255), new(123, 70, 224)];
    public static RgbColor BannerStrong => new(234, 242, 251);
    public static RgbColor BannerMuted => new(102, 113, 127);
    // Pill badges are bold, mostly on an ANSI background; they degrade to
    // `[LABEL]` brackets when colour is off.
    static readonly IReadOnlyDictionary<BadgeKind, string> BadgeCodes = new Dictionary<BadgeKind, string>
    {
        [BadgeKind.Search] = Escape(true, "#6FA8FF", "#17263A"),
        [BadgeKind.Inspect] = Escape(true, "#8FB8D8", "#18222C"),
        [BadgeKind.Run] = Escape(true, "#C0A96A"),
        [BadgeKind.Change] = Escape(true, "#A79FE6", "#1F1D33"),
        [BadgeKind.Other] = Escape(true, "#9AA5B3", "#1C232C"),
        [BadgeKind.Phase] = Escape(true, "#78AFCB", "#16212B"),
        [BadgeKind.Cause] = Escape(true, "#8AB7FF", "#193153"),
        [BadgeKind.Note] = Escape(true, "#DDB35F", "#2A2416")
    };
}
