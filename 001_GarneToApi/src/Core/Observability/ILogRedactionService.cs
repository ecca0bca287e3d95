/*
 * Redaction helpers: Redact with an optional length cap, per-dictionary metadata redaction, and
 * hashing and fingerprinting of values.
 */
namespace GarneTo.Api.Core.Observability;

public interface ILogRedactionService
{
    string Redact(string value, int? maximumLength = null);

    IReadOnlyDictionary<string, string> RedactMetadata(IReadOnlyDictionary<string, string> metadata);

    string Hash(string value);

    string Fingerprint(string secret);
}
