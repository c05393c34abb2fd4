/*
 * Names the PenguinAuthorization scheme; its handler reads the standard Authorization header.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.Lockers.Penguin
{
    public class PenguinLockersAuthenticationDefaults
    {
        public const string Scheme = "PenguinAuthorization";
        public const string HeaderName = "Authorization";
    }
}
