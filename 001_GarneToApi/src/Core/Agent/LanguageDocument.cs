/*
 * Holds a file's path, type and content, with BaseLine defaulting to 1.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record LanguageDocument(
    string Path,
    string FileType,
    string Content,
    int BaseLine = 1);
