/*
 * Hashes text with SHA-256 over its UTF-8 bytes and returns the digest as 64 uppercase hex
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GarneTo.Api.Core.Agent.Patching;

public sealed class ContentHashService : IContentHashService
{
    public string Compute(string content)
    {
        // Null content is hashed the same as an empty string.
        byte[] bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }
}
