/*
 * Sets console output to UTF-8 without a byte-order mark, and input too when it is a terminal.
 */
using System.Text;

namespace PelvoRia.Rendering;

public static class ConsoleEncoding
{
    public static void Configure(bool inputIsTerminal)
    {
        var encoding = new UTF8Encoding(false);
        Console.OutputEncoding = encoding;
        if (inputIsTerminal)
            Console.InputEncoding = encoding;
    }
}
