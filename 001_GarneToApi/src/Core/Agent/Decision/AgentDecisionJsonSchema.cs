/*
 * Holds a JSON Schema, as a raw string literal, describing the decision object the agent must
 * return.
 */
namespace GarneTo.Api.Core.Agent.Decision;

public static class AgentDecisionJsonSchema
{
    /// <summary>
    /// nextAction, reason and userVisibleMessage are required strings; the others are optional,
    /// constraints is an array of strings, and additionalProperties false rejects any other field.
    /// </summary>
    public const string Schema = """
        {
          "type": "object",
          "required": ["nextAction", "reason", "userVisibleMessage"],
          "properties": {
            "nextAction": { "type": "string" },
            "reason": { "type": "string" },
            "userVisibleMessage": { "type": "string" },
            "targetPath": { "type": "string" },
            "requiredTool": { "type": "string" },
            "requiredCommand": { "type": "string" },
            "constraints": {
              "type": "array",
              "items": { "type": "string" }
            }
          },
          "additionalProperties": false
        }
        """;
}
