/*
 * Wraps the local worker's HTTP API under /worker/v1 as typed async calls. Every call builds its
 * request through CreateRequest, which checks the path with ValidatePath, prefixes the loopback
 * origin and attaches the secret header. SendJsonAsync or SendEmptyAsync then sends it through
 * SendAsync, which turns transport failures into WorkerUnavailableException, while non-success
 * statuses become WorkerRequestException carrying the status and body. StreamEventsAsync instead
 * hands EventStreamReader a callback that opens an NDJSON response and returns a stream owning
 * that response. The HttpClient is disposed only when this class created it.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Worker;

public sealed class WorkerClient : IDisposable
{
    /// <summary>
    /// Sent on every request, with connection.Secret as its value.
    /// </summary>
    private const string SecretHeader = "X-GarneTo-Worker-Secret";
    /// <summary>
    /// Web defaults: camelCase property names on write and case-insensitive matching on read,
    /// shared by every request body and response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WorkerConnection connection;
    private readonly HttpClient http;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so a
    /// caller-supplied client is left for the caller to dispose.
    /// </summary>
    private readonly bool ownsHttp;

    public WorkerClient(WorkerConnection connection, HttpClient? http = null)
    {
        // The origin is revalidated even for connections built by Attach, so a hand-made
        // WorkerConnection cannot point at a non-loopback host; the normalized value has no
        // trailing slash, so CreateRequest can simply append a path.
        this.connection = connection with { BaseUrl = WorkerConnection.ValidateLoopbackOrigin(connection.BaseUrl) };
        this.http = http ?? CreateHttpClient();
        this.ownsHttp = http == null;
    }

    /// <summary>
    /// An infinite timeout keeps long event streams from being cut off by HttpClient's default
    /// 100-second limit; requests then end only through the cancellation token or a transport
    /// error.
    /// </summary>
    public static HttpClient CreateHttpClient() => new() { Timeout = Timeout.InfiniteTimeSpan };

    public Task<OpenWorkspaceResponse> OpenWorkspaceAsync(string workspaceRoot, CancellationToken cancellationToken) =>
        SendJsonAsync<OpenWorkspaceResponse>(HttpMethod.Post, "/worker/v1/workspaces/open", new OpenWorkspaceRequest(workspaceRoot), cancellationToken);

    public Task<JsonElement> HealthAsync(CancellationToken cancellationToken) =>
        SendJsonAsync<JsonElement>(HttpMethod.Get, "/worker/v1/health", null, cancellationToken);

    public Task<WorkerTaskResponse> StartTaskAsync(WorkerTaskCreateRequest request, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskResponse>(HttpMethod.Post, "/worker/v1/tasks", request, cancellationToken);

    public Task<WorkerTaskResponse> GetTaskAsync(string taskId, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskResponse>(HttpMethod.Get, "/worker/v1/tasks/" + Segment(taskId), null, cancellationToken);

    public Task<WorkerTaskListResponse> ListTasksAsync(string? conversationId, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace id sends no filter at all; otherwise the id is escaped, e.g.
        // "a b" becomes ?conversationId=a%20b.
        var suffix = string.IsNullOrWhiteSpace(conversationId) ? string.Empty : "?conversationId=" + Uri.EscapeDataString(conversationId);
        return SendJsonAsync<WorkerTaskListResponse>(HttpMethod.Get, "/worker/v1/tasks" + suffix, null, cancellationToken);
    }

    /// <summary>
    /// The conversation id goes out as the sessionId query parameter; both values are escaped, so
    /// an '&amp;' or '=' inside them cannot add parameters.
    /// </summary>
    public Task<JsonElement> ListConversationQueueAsync(string conversationId, string workspaceRoot, CancellationToken token) =>
        SendJsonAsync<JsonElement>(HttpMethod.Get, "/worker/v1/conversations/queue?sessionId=" + Uri.EscapeDataString(conversationId) + "&workspaceRoot=" + Uri.EscapeDataString(workspaceRoot), null, token);

    /// <summary>
    /// Only the status is checked and any reply body is ignored; the anonymous body serializes as
    /// {"sessionId":...,"workspaceRoot":...,"consumer":"cli"}.
    /// </summary>
    public Task AcknowledgeBackgroundResultAsync(string conversationId, string workspaceRoot, string id, CancellationToken token) =>
        SendEmptyAsync(HttpMethod.Post, "/worker/v1/conversations/queue/" + Segment(id) + "/receipt", new { sessionId = conversationId, workspaceRoot, consumer = "cli" }, token);

    public Task<WorkerActionDecisionResponse> DecideActionAsync(string taskId, string actionId, WorkerActionDecisionRequest decision, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerActionDecisionResponse>(HttpMethod.Post, $"/worker/v1/tasks/{Segment(taskId)}/actions/{Segment(actionId)}/decision", decision, cancellationToken);

    public Task<WorkerTaskControlResponse> ApproveAsync(string taskId, WorkerTaskDecisionRequest decision, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskControlResponse>(HttpMethod.Post, "/worker/v1/tasks/" + Segment(taskId) + "/approve", decision, cancellationToken);

    public Task<WorkerTaskControlResponse> RejectAsync(string taskId, WorkerTaskDecisionRequest decision, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskControlResponse>(HttpMethod.Post, "/worker/v1/tasks/" + Segment(taskId) + "/reject", decision, cancellationToken);

    public Task<WorkerTaskResponse> InterjectAsync(string taskId, WorkerTaskInterjectionRequest request, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskResponse>(HttpMethod.Post, "/worker/v1/tasks/" + Segment(taskId) + "/interject", request, cancellationToken);

    /// <summary>
    /// Each call sends a fresh GUID in format N (32 hex digits, no hyphens) with force false;
    /// RollbackAsync below does the same with a fixed reason and the caller's force flag.
    /// </summary>
    public Task<WorkerTaskControlResponse> CancelAsync(string taskId, string? reason, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskControlResponse>(HttpMethod.Post, "/worker/v1/tasks/" + Segment(taskId) + "/cancel", new WorkerTaskControlRequest(reason, Guid.NewGuid().ToString("N"), false), cancellationToken);

    public Task<WorkerTaskControlResponse> RollbackAsync(string taskId, bool force, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerTaskControlResponse>(HttpMethod.Post, "/worker/v1/tasks/" + Segment(taskId) + "/rollback", new WorkerTaskControlRequest("CLI rollback", Guid.NewGuid().ToString("N"), force), cancellationToken);

    public Task<WorkerRunListResponse> ListRunsAsync(CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerRunListResponse>(HttpMethod.Get, "/worker/v1/runs", null, cancellationToken);

    public Task<WorkerRunSummary> GetRunAsync(string runId, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerRunSummary>(HttpMethod.Get, "/worker/v1/runs/" + Segment(runId), null, cancellationToken);

    public Task<WorkerRunDetailsResponse> GetRunDetailsAsync(string runId, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerRunDetailsResponse>(HttpMethod.Get, "/worker/v1/runs/" + Segment(runId) + "/details", null, cancellationToken);

    public Task<JsonElement> GetUsageAsync(CancellationToken cancellationToken) =>
        SendJsonAsync<JsonElement>(HttpMethod.Get, "/worker/v1/usage", null, cancellationToken);

    public Task<JsonElement> GetApprovalSettingsAsync(string mode, CancellationToken cancellationToken) =>
        SendJsonAsync<JsonElement>(HttpMethod.Get, "/worker/v1/approval-settings?mode=" + Uri.EscapeDataString(mode), null, cancellationToken);

    public Task<JsonElement> PutApprovalSettingsAsync(string mode, JsonElement request, CancellationToken cancellationToken) =>
        SendJsonAsync<JsonElement>(HttpMethod.Put, "/worker/v1/approval-settings?mode=" + Uri.EscapeDataString(mode), request, cancellationToken);

    public Task<WorkerSessionTokenResponse> SetSessionTokenAsync(WorkerSessionTokenRequest request, CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerSessionTokenResponse>(HttpMethod.Post, "/worker/v1/session/token", request, cancellationToken);

    public Task<WorkerSessionStatusResponse> GetSessionStatusAsync(CancellationToken cancellationToken) =>
        SendJsonAsync<WorkerSessionStatusResponse>(HttpMethod.Get, "/worker/v1/session/status", null, cancellationToken);

    /// <summary>
    /// This method itself sends nothing; the request is made only when EventStreamReader invokes
    /// the callback, and each invocation opens a new response.
    /// </summary>
    public IAsyncEnumerable<WorkerTaskEvent> StreamEventsAsync(string taskId, CancellationToken cancellationToken)
    {
        var path = "/worker/v1/tasks/" + Segment(taskId) + "/events";
        var reader = new EventStreamReader(async token =>
        {
            var request = CreateRequest(HttpMethod.Get, path);
            request.Headers.Accept.ParseAdd("application/x-ndjson");
            // ResponseHeadersRead returns once headers arrive, so events can be consumed while the
            // worker is still writing the body.
            var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                // On failure the body is read first, and the response is then disposed before
                // throwing, because no stream will take ownership of it.
                var body = await response.Content.ReadAsStringAsync(token);
                response.Dispose();
                throw new WorkerRequestException(response.StatusCode, body);
            }
            // The wrapper takes ownership of the response, so disposing the stream also releases
            // the HTTP response.
            return new ResponseOwnedStream(await response.Content.ReadAsStreamAsync(token), response);
        });
        return reader.ReadAsync(cancellationToken);
    }

    /// <summary>
    /// Accepts only rooted paths inside /worker/v1 and returns the normalized path plus query.
    /// </summary>
    public string ValidatePath(string path)
    {
        // A leading "//" would be read as a network path naming another host, so it is rejected
        // before resolving.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
            throw new WorkerConfigurationException("Invalid Worker request path.");
        // Resolving against a fixed base lets Uri collapse dot segments, so "/worker/v1/../admin"
        // becomes "/admin" and fails the prefix test below.
        var uri = new Uri(new Uri("https://worker.garneto.invalid"), path);
        // && binds tighter than ||: this throws if the host changed, or if the path is neither
        // exactly /worker/v1 nor under /worker/v1/, so "/worker/v1x" is rejected.
        if (uri.Host != "worker.garneto.invalid" || uri.AbsolutePath != "/worker/v1" && !uri.AbsolutePath.StartsWith("/worker/v1/", StringComparison.Ordinal))
            throw new WorkerConfigurationException("The requested route is not owned by the local Worker.");
        return uri.PathAndQuery;
    }

    /// <summary>
    /// Used where the worker's reply carries nothing the caller needs; success is judged by status
    /// code alone.
    /// </summary>
    private async Task SendEmptyAsync(HttpMethod method, string path, object? body, CancellationToken token)
    {
        using var request = CreateRequest(method, path);
        request.Content = JsonContent.Create(body, options: Json);

        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, token);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync(token);
            throw new WorkerRequestException(response.StatusCode, responseBody);
        }
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path);
        // GET calls pass null and so send no content.
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The raw body is kept in the exception so callers can show the worker's own error
            // text.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new WorkerRequestException(response.StatusCode, responseBody);
        }
        // A JSON null body throws even with a success status; for value types such as JsonElement
        // the ?? branch cannot fire.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new WorkerRequestException(response.StatusCode, "Worker returned an empty response.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        try
        {
            return await http.SendAsync(request, completion, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the cancellation did not come from the caller's token, such as a
            // timeout on a supplied HttpClient; a cancellation the caller requested passes through
            // unchanged.
            throw new WorkerUnavailableException("it stopped answering");
        }
        catch (HttpRequestException e)
        {
            // Trailing periods are trimmed so the inner message sits mid-sentence inside
            // WorkerUnavailableException's wording.
            throw new WorkerUnavailableException("the connection failed (" + e.Message.TrimEnd('.') + ")");
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // Validation happens here, so every request path, including the event stream's, passes
        // through ValidatePath.
        var relative = ValidatePath(path);
        var request = new HttpRequestMessage(method, connection.BaseUrl + relative);
        // Added without header-value validation.
        request.Headers.TryAddWithoutValidation(SecretHeader, connection.Secret);
        return request;
    }

    /// <summary>
    /// EscapeDataString encodes '/' as %2F, so an id like "a/b" stays a single segment instead of
    /// reaching another route.
    /// </summary>
    private static string Segment(string value) => Uri.EscapeDataString(value);

    public void Dispose()
    {
        if (ownsHttp)
        {
            http.Dispose();
        }
    }

    /// <summary>
    /// Forwards every Stream member to the response body stream and also owns the
    /// HttpResponseMessage, disposing it together with the stream.
    /// </summary>
    private sealed class ResponseOwnedStream(Stream stream, HttpResponseMessage response) : Stream
    {
        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => stream.CanSeek;
        public override bool CanWrite => stream.CanWrite;
        public override long Length => stream.Length;
        public override long Position { get => stream.Position; set => stream.Position = value; }
        public override void Flush() => stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
        public override void SetLength(long value) => stream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => stream.ReadAsync(buffer, cancellationToken);
        public override async ValueTask DisposeAsync()
        {
            // If the inner stream's async dispose throws NotSupportedException, this falls back to
            // synchronous Dispose; the response is released in finally either way.
            try { await stream.DisposeAsync(); } catch (NotSupportedException) { stream.Dispose(); }
            finally { response.Dispose(); GC.SuppressFinalize(this); }
        }
        protected override void Dispose(bool disposing)
        {
            // On the synchronous path, both the body stream and the response are released only
            // when disposing is true.
            if (disposing) { stream.Dispose(); response.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
