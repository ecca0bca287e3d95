/*
 * A prompt content part is text (0) or an image (1).
 */
namespace GarneTo.Api.Core.Agent.Models;

public enum PromptContentPartType
{
    Text = 0,
    Image = 1,
}
