/*
 * Names the DeliverectHmac scheme and the HMAC-SHA256 signature header its handler reads.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.Deliverect
{
    public class DeliverectHmacAuthenticationDefaults
    {
        public const string Scheme = "DeliverectHmac";
        public const string HeaderName = "X-Server-Authorization-Hmac-Sha256";
    }
}
