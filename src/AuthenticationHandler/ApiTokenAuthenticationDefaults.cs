/*
 * Holds the scheme name and the request header that the API-token handler reads.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler
{
    public class ApiTokenAuthenticationDefaults
    {
        public const string Scheme = "ApiToken";
        public const string HeaderName = "Access-Token";
    }
}
