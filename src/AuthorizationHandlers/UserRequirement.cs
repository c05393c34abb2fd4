/*
 * Holds a user name that UserRequirementHandler compares, case-sensitively, with the basic-auth
 * user's name.
 */
using Microsoft.AspNetCore.Authorization;

namespace Weltetor.Wildcat.Authentication.AuthorizationHandlers
{
    public class UserRequirement : IAuthorizationRequirement
    {
        public UserRequirement(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}
