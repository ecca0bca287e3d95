/*
 * Authentication failure that the auth exception filter turns into a 400 response.
 */
namespace GarneTo.Api.Infrastructure.Auth;

public sealed class AuthException : Exception
{
    public AuthException(string message) : base(message)
    {
    }
}
