/*
 * Declares the image-generation contract and the data passed through it: a caller fills an
 * ImageGenerationRequest, hands it to a provider's GenerateAsync, and reads back an
 * ImageGenerationResult carrying the provider name, a success flag, an optional error and the
 * images.
 */
namespace GarneTo.Api.Core.Agent.Tools.Media;

/// <summary>An image backend; callers pick among the available ones by Priority.</summary>
public interface IImageGenerationProvider
{
    string Name { get; }

    int Priority { get; }

    bool IsAvailable { get; }

    Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request, CancellationToken cancellationToken = default);
}

public sealed class ImageGenerationRequest
{
    public string Prompt { get; init; } = string.Empty;

    public string? Size { get; init; }

    /// <summary>
    /// Defaults to one image when the caller leaves it unset.
    /// </summary>
    public int Count { get; init; } = 1;
}

public sealed class ImageGenerationResult
{
    public string ProviderName { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<GeneratedImage> Images { get; init; } = Array.Empty<GeneratedImage>();
}

public sealed class GeneratedImage
{
    public string? Url { get; init; }

    public string? RevisedPrompt { get; init; }
}
