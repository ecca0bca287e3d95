/*
 * Builds security and admin audit events without writing them, so the caller decides where they
 * go. Values that could identify a client or target pass through the redaction service first. The
 * request identifier comes from the ambient context when one exists.
 */
namespace GarneTo.Api.Core.Observability;

public sealed class SecurityAuditEventFactory
{
    private readonly ILogRedactionService _redaction;
    private readonly IObservabilityContextAccessor _context;

    public SecurityAuditEventFactory(
        ILogRedactionService redaction,
        IObservabilityContextAccessor context)
    {
        _redaction = redaction;
        _context = context;
    }

    /// <summary>
    /// A failed login gets Warning severity and Success false. The IP address is kept only as a
    /// fingerprint under "ipFingerprint", a storage-allowed key.
    /// </summary>
    public ObservabilityEvent Login(bool succeeded, string? userId, string ipAddress) =>
        new()
        {
            Name = succeeded ? "security.login.succeeded" : "security.login.failed",
            Category = "security",
            Severity = succeeded ? ObservabilitySeverity.Information : ObservabilitySeverity.Warning,
            RequestId = _context.Current?.RequestId,
            UserId = userId,
            Success = succeeded,
            Metadata = new Dictionary<string, string>
            {
                ["ipFingerprint"] = _redaction.Fingerprint(ipAddress)
            }
        };

    /// <summary>
    /// The caller supplies the event identifier. Success is always true and severity stays
    /// Information. A null targetId reaches Fingerprint as null.
    /// </summary>
    public ObservabilityEvent AdminMutation(
        Guid eventId,
        string action,
        Guid actorId,
        Guid? targetId = null) =>
        new()
        {
            EventId = eventId,
            Name = "admin.mutation.completed",
            Category = "admin",
            RequestId = _context.Current?.RequestId,
            UserId = actorId.ToString(),
            Success = true,
            Metadata = new Dictionary<string, string>
            {
                ["action"] = _redaction.Redact(action, 128),
                ["targetFingerprint"] = _redaction.Fingerprint(targetId?.ToString())
            }
        };
}
