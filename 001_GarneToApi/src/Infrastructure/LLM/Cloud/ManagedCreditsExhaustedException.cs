/*
 * Exception for managed calls refused for lack of credits.
 */
using System;

namespace GarneTo.Api.Infrastructure.LLM.Cloud;

public sealed class ManagedCreditsExhaustedException(string message) : InvalidOperationException(message)
{
    public const string FailureCode = "insufficient_credits";
}
