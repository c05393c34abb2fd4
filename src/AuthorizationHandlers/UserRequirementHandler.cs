/*
 * Loads the per-request context from IHttpContextService and acts only for BasicAuth contexts.
 * Each UserRequirement succeeds when the context's basic-auth user has exactly the required name;
 * a missing user or another name fails the whole context. Other pending requirements, apart from
 * ClaimsRequirement, succeed, except that deny-anonymous fails when no user is present.
 */
using System.Linq;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Serilog;

namespace Weltetor.Wildcat.Authentication.AuthorizationHandlers;

/// <summary>
/// Decides UserRequirement for basic-auth callers and passes their other requirements, except
/// anonymous access and ClaimsRequirement, which names a Firebase claim.
/// </summary>
public class UserRequirementHandler : IAuthorizationHandler
{
    private readonly IHttpContextService _httpContextService;
    private readonly ILogger _logger;

    public UserRequirementHandler(IHttpContextService httpContextService, ILogger logger)
    {
        _httpContextService = httpContextService;
        _logger = logger;
    }

    public async Task HandleAsync(AuthorizationHandlerContext context)
    {
        if (!context.PendingRequirements.Any())
        {
            return;
        }

        var httpContext = await _httpContextService.GetHttpContextAsync();
        if (httpContext == null)
        {
            // A missing context fails authorization as a whole.
            context.Fail();
            return;
        }

        // If the request is not with a basic authentication header we can not handle it in here
        if (httpContext.Type != Domain.Abstractions.Models.HttpContexts.HttpContextTypes.BasicAuth)
        {
            return;
        }

        var userRequirements = context.PendingRequirements.Where(i => i is UserRequirement).Cast<UserRequirement>().ToList();
        // Copied before the loops because Succeed removes requirements from the pending set.
        var rest = context.PendingRequirements.Where(i => i is not UserRequirement and not ClaimsRequirement).ToList();


        foreach (var requirement in userRequirements)
        {
            _logger.Verbose("Checking user requirement: {RequirementUser}", requirement.Name);
            if (httpContext.BasicAuthUser == null)
            {
                _logger.Verbose("Fail, no user match found.");
                context.Fail();
                // The loop continues so each remaining requirement is still logged; the context is
                // already failed.
                continue;
            }
            // String equality is ordinal and case-sensitive: user "Admin" does not meet a
            // requirement for "admin".
            if (httpContext.BasicAuthUser.Name == requirement.Name)
            {
                _logger.Verbose("Succeed, user requirement {RequirementUser} is valid", requirement.Name);
                context.Succeed(requirement);
            }
            else
            {
                _logger.Verbose("Fail, user {ActualUser} does not match user {RequirementUser}.", httpContext.BasicAuthUser.Name, requirement.Name);
                context.Fail();
            }
        }

        foreach (var requirement in rest)
        {
            // Only deny-anonymous needs a user; any other requirement in this list succeeds even
            // when BasicAuthUser is null.
            if (requirement is DenyAnonymousAuthorizationRequirement && httpContext.BasicAuthUser == null)
            {
                context.Fail();
                continue;
            }

            _logger.Verbose("Succeed, requirement {RequirementTypeName} is valid", requirement.GetType().Name);
            context.Succeed(requirement);
        }
    }
}
