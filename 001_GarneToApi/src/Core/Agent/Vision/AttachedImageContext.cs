/*
 * Adds a text description of a request's attached images to that request at most once, by asking
 * an image reader for it. The description is stored in two places: as an extra entry in
 * RelevantSections whose path acts as a marker, and as a labelled block appended to Input.
 * AlreadyDescribed checks for that marker, so calling EnsureDescribedAsync again on the same
 * request does nothing. If the reader throws or returns blank text, the request is left as it was.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Vision;

public static class AttachedImageContext
{
    /// <summary>
    /// Besides labelling the section, this path is the marker that AlreadyDescribed searches for,
    /// so changing it makes requests that were described earlier look undescribed.
    /// </summary>
    public const string SectionPath = "(attached image)";
    private const string SectionPurpose = "attached_image_description";

    public static async Task EnsureDescribedAsync(
        AgentRequest? request,
        IAttachedImageReader? reader,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken cancellationToken)
    {
        if (request is null || reader is null || request.Images.Count == 0)
        {
            return;
        }

        // Without this check a repeated call would read the images again and append a second
        // section and a second block to Input.
        if (AlreadyDescribed(request))
        {
            return;
        }

        string? description;
        try
        {
            // The question is passed as null, so the reader falls back to its default description
            // prompt. TaskType defaults to Generate when the request has none.
            description = await reader.ReadAsync(
                request.Images,
                request.ProviderSelection?.UseOwnKey ?? false,
                request.ProviderSelection?.ProviderId,
                request.TaskType ?? Core.Agent.Models.TaskType.Generate,
                question: null,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from the reader is logged and swallowed here, including cancellation,
            // and the request keeps its original sections and input.
            logger?.LogWarning(ex, "Attached image could not be described; continuing from text.");
            return;
        }

        // A blank answer writes no marker section, so a later call will try to read the images
        // again.
        if (string.IsNullOrWhiteSpace(description))
        {
            return;
        }

        var safeDescription = description.Trim();
        // Append followed by ToArray builds a new array with the section at the end; the previous
        // array is not changed.
        request.RelevantSections = request.RelevantSections
            .Append(new CodeContextSection
            {
                Path = SectionPath,
                Purpose = SectionPurpose,
                Content = safeDescription
            })
            .ToArray();

        // Make sure the description also reaches the task input itself.
        var line = "What the user attached (image description):" + Environment.NewLine + safeDescription;
        // For example, an empty Input becomes just the labelled block, while the Input "fix it"
        // becomes "fix it", then a blank line, then the labelled block.
        request.Input = string.IsNullOrWhiteSpace(request.Input)
            ? line
            : request.Input + Environment.NewLine + Environment.NewLine + line;

        logger?.LogInformation(
            "Attached image described and carried into the objective. images={Count} descriptionChars={Chars}",
            request.Images.Count,
            safeDescription.Length);
    }

    /// <summary>
    /// The comparison is ordinal, so only an exactly matching path counts as the marker.
    /// </summary>
    public static bool AlreadyDescribed(AgentRequest request) =>
        request.RelevantSections.Any(section =>
            string.Equals(section.Path, SectionPath, StringComparison.Ordinal));
}
