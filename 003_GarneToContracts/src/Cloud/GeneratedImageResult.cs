/*
 * Carries one generated image's URL plus an optional revised prompt.
 */
namespace GarneTo.Contracts.Cloud;

public sealed record GeneratedImageResult(
    string Url,
    string? RevisedPrompt = null);
