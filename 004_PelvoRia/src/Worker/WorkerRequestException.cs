using System.Net;
using System.Text.Json;

namespace PelvoRia.Worker;

public sealed partial class WorkerRequestException
{
    /// <summary>
    /// The worker's own message when its body is an error object ({"code","message"} or a problem
    /// document), else the status with the body's first 200 characters.
    /// </summary>
    private static string ToMessage(HttpStatusCode statusCode, string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var key in new[] { "message", "detail", "title", "error" })
                    if (document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                        return $"The local worker refused the request ({(int)statusCode}): {value.GetString()}";
        }
        catch (JsonException)
        {
        }
        var body = responseBody.Trim();
        return $"The local worker refused the request ({(int)statusCode} {statusCode})" + (body.Length == 0 ? "." : ": " + body[..Math.Min(200, body.Length)]);
    }
}
