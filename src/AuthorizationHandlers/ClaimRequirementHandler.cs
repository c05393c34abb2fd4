/*
 * Loads the per-request context from IHttpContextService and acts only when it is of Token type
 * with a decoded token. Each pending ClaimsRequirement succeeds when the token's claims contain
 * the admin key or the required key, and otherwise fails the whole context. A missing context or
 * decoded token also fails; a context of another type is left to other handlers such as
 * UserRequirementHandler.
 */
using System.Linq;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Serilog;

namespace Weltetor.Wildcat.Authentication.AuthorizationHandlers;

/// <summary>
/// Decides ClaimsRequirement for signed-in Firebase users, and passes every other pending
/// requirement for them too, except UserRequirement, which names a basic-auth user.
/// </summary>
public class ClaimRequirementHandler : IAuthorizationHandler
{
    private readonly IHttpContextService _httpContextService;
    private readonly ILogger _logger;

    public ClaimRequirementHandler(IHttpContextService httpContextService, ILogger logger)
    {
        _httpContextService = httpContextService;
        _logger = logger;
    }
    public async Task HandleAsync(AuthorizationHandlerContext context)
    {
        // With nothing pending, the context lookup is skipped.
        if (!context.PendingRequirements.Any())
        {
            return;
        }

        var httpContext = await _httpContextService.GetHttpContextAsync();
        if (httpContext == null)
        {
            context.Fail();
            return;
        }

        // Only Token contexts are decided here; BasicAuth ones are handled by
        // UserRequirementHandler.
        if (httpContext.Type != Domain.Abstractions.Models.HttpContexts.HttpContextTypes.Token)
        {
            return;
        }

        if (httpContext.DecodedToken == null)
        {
            context.Fail();
            return;
        }

        if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
        {
            _logger.Verbose("Got claims for firebase user: {ProviderUserId}, Claims: {ProviderClaims}",
                httpContext.DecodedToken.ProviderUserId,
                JsonConvert.SerializeObject(httpContext.DecodedToken.Claims, Formatting.Indented));
        }

        // Both lists are copied before the loops because Succeed removes requirements from the
        // pending set being filtered.
        var claimsRequirements = context.PendingRequirements.Where(i => i is ClaimsRequirement).Cast<ClaimsRequirement>().ToList();
        var rest = context.PendingRequirements.Where(i => i is not ClaimsRequirement and not UserRequirement).ToList();

        foreach (var requirement in claimsRequirements)
        {
            _logger.Verbose("Checking claim requirement: {RequirementClaim}", requirement.Claim);

            // Only key presence is checked, never the claim's value; the admin key satisfies every
            // claim requirement.
            if (httpContext.DecodedToken.Claims.ContainsKey(Claims.Admin))
            {
                _logger.Verbose("Succeed, user has admin claim.");
                context.Succeed(requirement);
            }
            else if (httpContext.DecodedToken.Claims.ContainsKey(requirement.Claim))
            {
                _logger.Verbose("Succeed, user has {RequirementClaim} claim.", requirement.Claim);
                context.Succeed(requirement);
            }
            else
            {
                _logger.Verbose("Fail, user does not have {RequirementClaim} claim.", requirement.Claim);
                // Fail marks the whole context failed, so with requirements for claims a and b and
                // a token holding only a, authorization fails though a succeeded.
                context.Fail();
            }
        }

        // For Firebase users, the other requirements (such as deny-anonymous) pass here without
        // further checks; a UserRequirement stays pending, so it is not met.
        foreach (var requirement in rest)
        {
            _logger.Verbose("Succeed, requirement {RequirementTypeName} is valid", requirement.GetType().Name);
            context.Succeed(requirement);
        }
    }
}
