/*
 * Claim type keys under which the pre-order token's payload fields are added to the principal.
 */
namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.PreOrder
{
    public class PreOrderClaimTypes
    {
        public const string Email = "email";
        public const string Pin = "pin";
        public const string Host = "host";
    }
}
