/*
 * Shared constants naming the pre-order authentication scheme and the request header that carries
 * its token.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.PreOrder
{
    public class PreOrderAuthenticationDefaults
    {
        public const string Scheme = "PreOrderToken";
        
        public const string HeaderName = "PreOrder-Authorization-Hmac-Sha256";
    }
}
