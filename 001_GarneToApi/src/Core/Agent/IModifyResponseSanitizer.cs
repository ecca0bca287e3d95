/*
 * Sanitizes a JSON payload. New-file status comes from the isNewFile flag or from the optional
 * isNewFileTarget predicate.
 */
using System;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

public interface IModifyResponseSanitizer
{
    ModifyResponseSanitizationResult Sanitize(
        JsonElement payload,
        bool isNewFile = false,
        Func<string, bool>? isNewFileTarget = null);
}
