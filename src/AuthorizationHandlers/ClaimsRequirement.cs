/*
 * Holds one claim key that ClaimRequirementHandler looks for in a Firebase user's decoded token
 * claims.
 */
using Microsoft.AspNetCore.Authorization;

namespace Weltetor.Wildcat.Authentication.AuthorizationHandlers
{
    public class ClaimsRequirement : IAuthorizationRequirement
    {
        public ClaimsRequirement(string claim)
        {
            Claim = claim;
        }
        public string Claim { get; }
    }
}
