/*
 * Describes how to reach the local worker, along with the exceptions raised around it. Attach
 * builds a connection to an already running worker after checking the secret's length.
 * ValidateLoopbackOrigin, which WorkerClient's constructor also calls, reduces a URL to a bare
 * loopback origin or throws WorkerConfigurationException.
 */
namespace PelvoRia.Worker;

/// <summary>
/// The message carries the cause passed in by WorkerClient.SendAsync and points the user to
/// history, since the task may still be running.
/// </summary>
public sealed class WorkerUnavailableException(string what) : Exception("Lost contact with the local worker: " + what + ". Your task may still be running there - run `garneto history` to see how it ended.");

public sealed partial class WorkerRequestException(System.Net.HttpStatusCode statusCode, string responseBody) : Exception(ToMessage(statusCode, responseBody))
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string ResponseBody { get; } = responseBody;
}

public sealed record WorkerConnection(string BaseUrl, string Secret, bool OwnsProcess)
{
    public static WorkerConnection Attach(string baseUrl, string secret)
    {
        // A secret that is whitespace-only or shorter than 32 characters is rejected; attached
        // connections always get OwnsProcess false.
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < 32)
            throw new WorkerConfigurationException("Attach mode requires GARNETO_WORKER_SECRET with at least 32 characters.");
        return new(ValidateLoopbackOrigin(baseUrl), secret, false);
    }

    internal static string ValidateLoopbackOrigin(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !uri.IsLoopback || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/")
            throw new WorkerConfigurationException("The Worker URL must be a bare HTTP loopback origin.");
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
}

public sealed class WorkerConfigurationException(string message) : Exception(message);
public sealed class WorkerStartException(string message, int? exitCode = null, IReadOnlyList<string>? logTail = null, bool timedOut = false) : Exception(message)
{
    public int? ExitCode { get; } = exitCode;
    public IReadOnlyList<string> LogTail { get; } = logTail ?? [];
    public bool TimedOut { get; } = timedOut;
}
