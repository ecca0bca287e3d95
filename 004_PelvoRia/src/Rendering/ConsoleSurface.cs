/*
 * Wraps another TextWriter. Each overridden write first clears the attached spinner, if any, then
 * passes its text through Theme.Normalize before forwarding, with null strings written as empty.
 * The spinner can be given at construction or attached later.
 */
using System.Text;

namespace PelvoRia.Rendering;

public sealed class ConsoleSurface(TextWriter writer, Theme theme, Spinner spinner = null) : TextWriter
{
    private readonly TextWriter writer = writer;
    private Spinner spinner = spinner;
    public Theme Theme { get; } = theme;
    public override Encoding Encoding => writer.Encoding;
    public void AttachSpinner(Spinner value) => spinner = value;

    public void WriteStyledLine(string value, ThemeRole role) => WriteLine(Theme.Style(value, role));
    public override void Write(char value) { BeforeWrite(); writer.Write(Theme.Normalize(value.ToString())); }
    public override void Write(string value) { BeforeWrite(); writer.Write(Theme.Normalize(value ?? string.Empty)); }
    public override void WriteLine(string value) { BeforeWrite(); writer.WriteLine(Theme.Normalize(value ?? string.Empty)); }
    public override void WriteLine() { BeforeWrite(); writer.WriteLine(); }
    public override async Task WriteAsync(string value) { BeforeWrite(); await writer.WriteAsync(Theme.Normalize(value ?? string.Empty)); }
    public override async Task WriteLineAsync(string value) { BeforeWrite(); await writer.WriteLineAsync(Theme.Normalize(value ?? string.Empty)); }
    /// <summary>
    /// The buffer is turned into a string so it can be normalized like the other overloads.
    /// </summary>
    public override async Task WriteLineAsync(ReadOnlyMemory<char> buffer, CancellationToken cancellationToken = default) { BeforeWrite(); await writer.WriteLineAsync(Theme.Normalize(buffer.ToString()).AsMemory(), cancellationToken); }
    /// <summary>
    /// Flushing forwards directly and leaves the spinner alone.
    /// </summary>
    public override Task FlushAsync() => writer.FlushAsync();
    private void BeforeWrite() => spinner?.Clear();
}
