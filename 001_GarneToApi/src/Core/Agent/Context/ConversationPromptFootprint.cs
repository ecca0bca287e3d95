using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// What conversation history costs each turn.
/// </summary>
/// <remarks>
/// The recorder keeps the PEAK prompt of a conversation, measured as a share
/// of the model's context window.
/// </remarks>
public sealed record ConversationPromptFootprint(
    int PromptTokens,
    int ModelContextWindowTokens);
