/*
 * Names the Basic scheme and the Authorization header its handler reads.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler
{
    public class BasicAuthenticationDefaults
    {
        public const string Scheme = "Basic";
        public const string HeaderName = "Authorization";
    }
}
