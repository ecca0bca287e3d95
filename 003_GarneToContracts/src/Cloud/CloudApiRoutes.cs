/*
 * Collects the cloud service's route paths as string constants, and pairs them in Inventory with
 * operation names and HTTP methods as EndpointOwnership records. Callers can use a constant
 * directly as a route, or walk Inventory to see each listed operation's method and path together.
 * In every inventory entry the owner is "cloud".
 */
using GarneTo.Contracts.Common;

namespace GarneTo.Contracts.Cloud;

public static class CloudApiRoutes
{
    /// <summary>
    /// Health sits outside the /api prefix that the other paths share.
    /// </summary>
    public const string Health = "/healthz";
    public const string Signup = "/api/auth/signup";
    public const string Login = "/api/auth/login";
    public const string PasswordSetup = "/api/auth/password/setup";
    public const string Refresh = "/api/auth/refresh";
    public const string Logout = "/api/auth/logout";
    public const string CurrentAccount = "/api/auth/me";
    public const string DeviceStart = "/api/auth/device/start";
    public const string DeviceAuthorize = "/api/auth/device/authorize";
    public const string DeviceToken = "/api/auth/device/token";
    public const string AccountUsage = "/api/account/usage";
    /// <summary>
    /// The trailing asterisk covers the whole admin subtree. Its inventory entry pairs it with the
    /// method "*", so one record stands for many routes and verbs rather than a single endpoint.
    /// </summary>
    public const string Admin = "/api/admin/*";
    public const string ModelGenerate = "/api/model-gateway/v1/generate";
    public const string ModelStream = "/api/model-gateway/v1/stream";
    public const string ModelCapabilities = "/api/model-gateway/v1/capabilities";
    public const string ModelWebSearch = "/api/model-gateway/v1/web-search";
    public const string ModelImages = "/api/model-gateway/v1/images";
    public const string CloudRunReservations = "/api/cloud-runs/v1/reservations";
    /// <summary>
    /// {runId} is a template placeholder that must be filled in with a run id before a request is
    /// sent; the same holds for the complete and cancel routes.
    /// </summary>
    public const string CloudRunHeartbeat = "/api/cloud-runs/v1/{runId}/heartbeat";
    public const string CloudRunComplete = "/api/cloud-runs/v1/{runId}/complete";
    public const string CloudRunCancel = "/api/cloud-runs/v1/{runId}/cancel";
    public const string ObservabilityEvents = "/api/cloud-runs/observability/events";

    /// <summary>
    /// The list is built once when the type initializes. Its arguments are positional (Operation,
    /// Owner, Method, RouteTemplate), all strings, so swapping two of them still compiles.
    /// </summary>
    public static IReadOnlyList<EndpointOwnership> Inventory { get; } =
    [
        new("cloud.health", "cloud", "GET", Health),
        new("auth.signup", "cloud", "POST", Signup),
        new("auth.login", "cloud", "POST", Login),
        new("auth.password-setup", "cloud", "POST", PasswordSetup),
        new("auth.refresh", "cloud", "POST", Refresh),
        new("auth.logout", "cloud", "POST", Logout),
        new("auth.device-start", "cloud", "POST", DeviceStart),
        new("auth.device-authorize", "cloud", "POST", DeviceAuthorize),
        new("auth.device-token", "cloud", "POST", DeviceToken),
        new("account.current", "cloud", "GET", CurrentAccount),
        new("account.usage", "cloud", "GET", AccountUsage),
        new("admin.operations", "cloud", "*", Admin),
        new("model.generate", "cloud", "POST", ModelGenerate),
        new("model.stream", "cloud", "POST", ModelStream),
        new("model.capabilities", "cloud", "GET", ModelCapabilities),
        new("cloud-run.reserve", "cloud", "POST", CloudRunReservations),
        new("cloud-run.heartbeat", "cloud", "POST", CloudRunHeartbeat),
        new("cloud-run.complete", "cloud", "POST", CloudRunComplete),
        new("cloud-run.cancel", "cloud", "POST", CloudRunCancel),
        new("observability.ingest", "cloud", "POST", ObservabilityEvents),
    ];
}
