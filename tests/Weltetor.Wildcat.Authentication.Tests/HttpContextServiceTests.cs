using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;
using Weltetor.Wildcat.Authentication.AuthorizationHandlers;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Authentication.Firebase;
using Weltetor.Wildcat.Authentication.HttpContexts;
using Weltetor.Wildcat.Authentication.Services.Defaults;
using Weltetor.Wildcat.Domain.Abstractions.Enums;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Xunit;

namespace Weltetor.Wildcat.Authentication.Tests;

public class HttpContextServiceTests
{
    /// <summary>
    /// Fresh per run, so only this value finds a token and any other Guid reads as unknown.
    /// </summary>
    private static readonly Guid KnownAccessToken = Guid.NewGuid();

    /// <summary>
    /// Returns a token named "Integration" only for KnownAccessToken and null for every other
    /// value.
    /// </summary>
    private class ApiTokenRepository : IApiTokenArchiveRepository
    {
        public Task<ApiTokenDto?> GetByAccessTokenAsync(Guid accessToken, CancellationToken cancellationToken = default) =>
            Task.FromResult(accessToken == KnownAccessToken ? new ApiTokenDto { Name = "Integration" } : null);
    }

    /// <summary>
    /// A provider whose bearer token is the comma-separated list of its claims.
    /// </summary>
    public class ClaimListProvider : DispatchProxy
    {
        /// <summary>
        /// Only the Provider getter and DecodeTokenAsync are answered; any other interface member
        /// throws NotSupportedException. The first argument is split on commas, each claim mapped
        /// to true, e.g. "admin,appuser" gives {admin: true, appuser: true}. A repeated claim makes
        /// ToDictionary throw.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Provider" => AuthenticationProviders.Firebase,
            "DecodeTokenAsync" => Task.FromResult<DecodedToken?>(new DecodedToken("uid-1", AuthenticationProviders.Firebase, TimeSpan.Zero, "password",
                ((string)args![0]!).Split(',').ToDictionary(claim => claim, claim => (object)true))),
            _ => throw new NotSupportedException()
        };
    }

    /// <summary>
    /// Every service sees a GET /orders request carrying just the one given header. Without a
    /// provider, the claim-list proxy decodes bearer tokens.
    /// </summary>
    private static HttpContextService CreateService(string header, string value, IAuthenticationProviderService? provider = null)
    {
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Method = "GET";
        httpContext.Request.Path = "/orders";
        httpContext.Request.Headers[header] = value;
        return new HttpContextService(new HttpContextAccessor { HttpContext = httpContext },
            provider ?? DispatchProxy.Create<IAuthenticationProviderService, ClaimListProvider>(),
            BasicAuthTests.CreateService(BasicAuthTests.DefaultUser, BasicAuthTests.OtherUser),
            new ApiTokenRepository());
    }

    [Fact]
    public async Task BearerCallerGetsTheProvidersDecodedToken()
    {
        var service = CreateService("Authorization", "Bearer admin,appuser");

        var context = await service.GetHttpContextAsync(default);

        Assert.Equal(HttpContextTypes.Token, context.Type);
        Assert.Equal("uid-1", context.DecodedToken!.ProviderUserId);
        Assert.True(context.DecodedToken.Claims.ContainsKey("appuser"));
        // The context's header keys are read in lower case although the request set
        // "Authorization".
        Assert.Equal("Bearer admin,appuser", context.Headers["authorization"]);
        Assert.Equal(new("uid-1", HttpContextTypes.Token), await service.GetProviderUserIdAsync(default));
        // With the default provider the bearer value still yields no decoded token.
        Assert.Null((await CreateService("Authorization", "Bearer x", new DefaultAuthenticationProviderService()).GetHttpContextAsync(default)).DecodedToken);
    }

    [Fact]
    public async Task BasicApiTokenAndAnonymousCallersAreTold()
    {
        // Assert.Same shows the matched user instance itself is returned.
        var basic = await CreateService("Authorization", "Basic " + BasicAuthTests.Encode("reporting:reporting-password")).GetHttpContextAsync(default);
        Assert.Equal(HttpContextTypes.BasicAuth, basic.Type);
        Assert.Same(BasicAuthTests.OtherUser, basic.BasicAuthUser);

        var apiToken = await CreateService("Access-Token", KnownAccessToken.ToString()).GetHttpContextAsync(default);
        Assert.Equal(HttpContextTypes.ApiToken, apiToken.Type);
        Assert.Equal("Integration", apiToken.ApiToken!.Name);

        // An unrecognised header leaves the caller anonymous, yet its headers are still captured.
        var anonymous = await CreateService("X-Other", "1").GetHttpContextAsync(default);
        Assert.Equal(HttpContextTypes.None, anonymous.Type);
        Assert.Equal("1", anonymous.Headers["x-other"]);
    }

    private static async Task<AuthorizationHandlerContext> AuthorizeAsync(IAuthorizationHandler handler, params IAuthorizationRequirement[] requirements)
    {
        // Empty principal and no resource, so the handler can only learn the caller through the
        // HttpContextService.
        var context = new AuthorizationHandlerContext(requirements, new(), null);
        await handler.HandleAsync(context);
        return context;
    }

    [Fact]
    public async Task ClaimRequirementHandlerChecksTheTokensClaims()
    {
        ClaimRequirementHandler Handler(string claims) => new(CreateService("Authorization", "Bearer " + claims), Serilog.Core.Logger.None);

        // HasSucceeded needs every requirement met, so the handler must also mark the
        // anonymous-denial requirement met for a token caller.
        Assert.True((await AuthorizeAsync(Handler("admin"), new ClaimsRequirement(Claims.TenantUser), new DenyAnonymousAuthorizationRequirement())).HasSucceeded);
        Assert.True((await AuthorizeAsync(Handler("superadmin"), new ClaimsRequirement(Claims.Customer))).HasSucceeded);
        // A missing claim is an explicit failure, not left pending.
        Assert.True((await AuthorizeAsync(Handler("appuser"), new ClaimsRequirement(Claims.TenantUser))).HasFailed);
        // A claim handler never satisfies a UserRequirement.
        Assert.False((await AuthorizeAsync(Handler("superadmin"), new UserRequirement("DefaultUser"))).HasSucceeded);
    }

    [Fact]
    public async Task UserRequirementHandlerChecksTheBasicUsersName()
    {
        UserRequirementHandler Handler(string header, string value) => new(CreateService(header, value), Serilog.Core.Logger.None);
        var requirement = new UserRequirement("DefaultUser");

        Assert.True((await AuthorizeAsync(Handler("Authorization", "Basic " + BasicAuthTests.Encode("default:default-password")), requirement)).HasSucceeded);
        Assert.True((await AuthorizeAsync(Handler("Authorization", "Basic " + BasicAuthTests.Encode("reporting:reporting-password")), requirement)).HasFailed);
        // The user handler ignores claim requirements.
        Assert.False((await AuthorizeAsync(Handler("Authorization", "Basic " + BasicAuthTests.Encode("default:default-password")), new ClaimsRequirement(Claims.TenantUser))).HasSucceeded);
        // A bearer caller is neither accepted nor failed, leaving the decision to other handlers.
        var undecided = await AuthorizeAsync(Handler("Authorization", "Bearer admin"), requirement);
        Assert.False(undecided.HasSucceeded || undecided.HasFailed);
    }
}
