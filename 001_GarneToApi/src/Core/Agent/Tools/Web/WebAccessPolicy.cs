using System.Net;
using System.Net.Sockets;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// The outcome of checking a URL against <see cref="WebAccessPolicy"/>.
/// </summary>
public sealed record WebAccessDecision
{
    /// <summary>
    /// Uri is set only when Allowed is true.
    /// </summary>
    public bool Allowed { get; init; }
    public string Reason { get; init; } = string.Empty;
    public Uri? Uri { get; init; }
}

/// <summary>
/// Guard-rails deciding which URLs the agent may fetch.
///
/// The agent fetches arbitrary web pages, so the policy must prevent it from being
/// turned into an SSRF probe of the hosting machine or its private network. A URL is
/// allowed only when:
/// <list type="bullet">
///   <item><description>it is <c>http</c>/<c>https</c> and absolute;</description></item>
///   <item><description>its host is not a loopback, link-local, private or otherwise
///   reserved name/address (no <c>localhost</c>, <c>127.*</c>, <c>10.*</c>, <c>192.168.*</c>, …);</description></item>
///   <item><description>it is not an IP literal that resolves to a private range.</description></item>
/// </list>
/// </summary>
public static class WebAccessPolicy
{
    /// <summary>
    /// Longer input is refused before parsing.
    /// </summary>
    private const int MaxUrlLength = 2048;

    /// <summary>
    /// Evaluates a fetch request against the policy. The host name is resolved so that
    /// a hostname pointing at a private address is also blocked.
    /// </summary>
    public static WebAccessDecision Evaluate(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Deny("No URL was provided.");
        }

        if (url.Length > MaxUrlLength)
        {
            return Deny("URL is too long.");
        }

        // The length check above applies to the untrimmed string, while parsing uses the trimmed
        // one.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return Deny("URL is not a valid absolute URL.");
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return Deny($"Only http and https URLs are allowed (got '{uri.Scheme}').");
        }

        // Catches loopback forms that Uri recognises before any name lookup.
        if (uri.IsLoopback)
        {
            return Deny("Refusing to fetch a loopback/localhost address.");
        }

        // DnsSafeHost drops IPv6 brackets, so an IPv6 literal can be parsed as an address below.
        var host = uri.DnsSafeHost;
        if (IsBlockedHostName(host))
        {
            return Deny($"Refusing to fetch an internal host name '{host}'.");
        }

        IPAddress[] addresses;
        try
        {
            // Literal addresses skip DNS; names are resolved so that a public name pointing at a
            // private address is still refused.
            addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : Dns.GetHostAddresses(host);
        }
        catch (Exception)
        {
            return Deny($"Could not resolve host '{host}'.");
        }

        if (addresses.Length == 0)
        {
            return Deny($"Host '{host}' did not resolve to any address.");
        }

        // Every resolved address must pass; one private address is enough to deny.
        foreach (var address in addresses)
        {
            if (IsBlockedAddress(address))
            {
                return Deny($"Refusing to fetch '{host}' — it resolves to a private/reserved address ({address}).");
            }
        }

        return new WebAccessDecision { Allowed = true, Uri = uri, Reason = "Allowed." };
    }

    /// <summary>Convenience overload returning whether a pre-parsed absolute URI is allowed.</summary>
    public static bool IsAllowed(Uri uri) => Evaluate(uri.ToString()).Allowed;

    private static bool IsBlockedHostName(string host)
    {
        // An empty host is treated as blocked.
        if (string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        var name = host.ToLowerInvariant();
        if (name == "localhost" || name == "metadata" || name == "metadata.google.internal")
        {
            return true;
        }

        // Suffix checks are ordinal on the lower-cased name, so "Foo.LOCAL" is also caught.
        return name.EndsWith(".localhost", StringComparison.Ordinal)
               || name.EndsWith(".local", StringComparison.Ordinal)
               || name.EndsWith(".internal", StringComparison.Ordinal);
    }

    /// <summary>True for loopback, link-local, private and reserved address ranges.</summary>
    private static bool IsBlockedAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        // Each byte test below matches the prefix length in its comment; for example 172.16/12
        // means the second byte is 16 through 31.
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();

            // 10.0.0.0/8
            if (bytes[0] == 10)
            {
                return true;
            }

            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return true;
            }

            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168)
            {
                return true;
            }

            // 169.254.0.0/16 (link-local, incl. cloud metadata)
            if (bytes[0] == 169 && bytes[1] == 254)
            {
                return true;
            }

            // 127.0.0.0/8 loopback
            if (bytes[0] == 127)
            {
                return true;
            }

            // 100.64.0.0/10 (carrier-grade NAT)
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
            {
                // 100.64/10 spans second bytes 64 to 127.
                return true;
            }

            // 0.0.0.0/8
            if (bytes[0] == 0)
            {
                return true;
            }

            // 192.0.0.0/24
            if (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0)
            {
                return true;
            }

            // 198.18.0.0/15 benchmarking
            if (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19))
            {
                // A /15 covers two second-byte values, 18 and 19.
                return true;
            }

            // 240.0.0.0/4 reserved
            if (bytes[0] >= 240)
            {
                return true;
            }
        }
        else if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal)
            {
                return true;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                return IsBlockedAddress(address.MapToIPv4());
            }

            var bytes = address.GetAddressBytes();

            // ::1 loopback handled above; ::/128 unspecified.
            if (bytes.All(b => b == 0))
            {
                return true;
            }
        }

        // Anything not matched above is treated as public.
        return false;
    }

    private static WebAccessDecision Deny(string reason)
        => new() { Allowed = false, Reason = reason };
}
