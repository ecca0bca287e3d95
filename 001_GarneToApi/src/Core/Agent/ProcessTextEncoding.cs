using System.Text;

namespace GarneTo.Api.Core.Agent;

/// <summary>The encoding child processes' output is read with: UTF-8 without a byte-order mark.</summary>
public static class ProcessTextEncoding
{
    public static readonly Encoding Instance = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
