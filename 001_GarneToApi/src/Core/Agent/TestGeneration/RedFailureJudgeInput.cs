using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// What the red-failure judge is asked about a promoted test: whose run and proof it belongs to, the
/// assertion that should tell the behaviour apart, the claim, the criterion it is judged by, the red
/// run's output, the code sent to the model, which provider and model judge it, the hash of that
/// use of the provider and the digest of the launch content it is bound to.
/// </summary>
public sealed record RedFailureJudgeInput(
    string? SessionId,
    string? TaskId,
    string ProofId,
    string DistinguishingAssertion,
    string Claim,
    string Criterion,
    string RunOutput,
    IReadOnlyList<JudgeSentCode> SentCode,
    string ProviderKind,
    string Model,
    string ProviderUseHash,
    string LaunchDigest)
{
    /// <summary>The provider the judgement is made with; none means no judgement.</summary>
    public ILLMProvider? Provider { get; init; }
}

/// <summary>One part of a file sent to the judge: what it is (kind), its path, its index and its text.</summary>
public sealed record JudgeSentCode(string Kind, string Path, int Part, string Text)
{
    /// <summary>The most text one part carries.</summary>
    public const int MaxPartCharacters = 8_000;

    /// <summary>
    /// Cuts <paramref name="text"/> into parts of at most <see cref="MaxPartCharacters"/>, at line ends
    /// where a line allows; empty text gives no parts.
    /// </summary>
    public static IEnumerable<JudgeSentCode> Segment(string kind, string path, string text)
    {
        var part = 0;
        for (var start = 0; start < text.Length;)
        {
            var length = Math.Min(MaxPartCharacters, text.Length - start);
            if (start + length < text.Length)
            {
                var lineEnd = text.LastIndexOf('\n', start + length - 1, length);
                if (lineEnd >= start) length = lineEnd - start + 1;
            }
            yield return new JudgeSentCode(kind, path, part++, text.Substring(start, length));
            start += length;
        }
    }
}
