/*
 * Picks a language handler for a path and optional file type by asking the handlers in a fixed
 * order and returning the first that accepts. Handlers are sorted once at construction, ascending
 * by Priority and then by LanguageId ignoring case. Inputs are normalized first, so backslashes,
 * leading slashes, dots and letter case do not affect matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Path = System.IO.Path;

namespace GarneTo.Api.Core.Agent;

public sealed class LanguageHandlerRegistry : ILanguageHandlerRegistry
{
    private readonly IReadOnlyList<ILanguageHandler> _orderedHandlers;

    public LanguageHandlerRegistry(IEnumerable<ILanguageHandler> handlers)
    {
        _orderedHandlers = (handlers ?? Array.Empty<ILanguageHandler>())
            .OrderBy(handler => handler.Priority)
            .ThenBy(handler => handler.LanguageId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public ILanguageHandler Resolve(string? path, string? fileType = null)
    {
        var normalizedPath = NormalizePath(path);
        var normalizedFileType = NormalizeFileType(fileType, normalizedPath);
        foreach (var handler in _orderedHandlers)
        {
            if (handler.CanHandle(normalizedPath, normalizedFileType))
            {
                return handler;
            }
        }

        // When no handler accepts, the last handler in the order is returned; with no handlers
        // registered, Last throws InvalidOperationException.
        return _orderedHandlers.Last();
    }

    public IReadOnlyList<ILanguageHandler> GetAll()
    {
        return _orderedHandlers;
    }

    public static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    public static string NormalizeFileType(string? fileType, string? path = null)
    {
        if (!string.IsNullOrWhiteSpace(fileType))
        {
            return fileType.Trim().TrimStart('.').ToLowerInvariant();
        }

        // Without an explicit file type, the path's extension is used, so "src/App.CS" gives "cs".
        var extension = Path.GetExtension(path ?? string.Empty);
        return string.IsNullOrWhiteSpace(extension)
            ? string.Empty
            : extension.TrimStart('.').ToLowerInvariant();
    }
}
