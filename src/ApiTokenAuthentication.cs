/*
 * Authenticates requests that carry an API token in the Access-Token header under the ApiToken
 * scheme. The header is parsed, turned into a GUID and looked up through the token service. A
 * found, enabled token yields a ticket whose only claim is the token's name. A missing or
 * unparseable header returns NoResult so other schemes can still handle the request, while a
 * well-formed GUID that is unknown or disabled fails this scheme.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Services.ApiTokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication;

/// <summary>
/// HeaderName is also written out as "Access-Token" in HttpContextService, so a change here must be
/// made there too.
/// </summary>
public class ApiTokenAuthenticationDefaults
{
    public const string Scheme = "ApiToken";
    public const string HeaderName = "Access-Token";
}

public class ApiTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IApiTokenService _apiKeyService;

    public ApiTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock,
        IApiTokenService apiKeyService)
        : base(options, logger, encoder, clock)
    {
        _apiKeyService = apiKeyService;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.ContainsKey(ApiTokenAuthenticationDefaults.HeaderName))
        {
            // Access token header is missing then continue
            return AuthenticateResult.NoResult();
        }

        // Get access token
        var headerValue = AuthenticationHeaderValue.TryParse(Request.Headers[ApiTokenAuthenticationDefaults.HeaderName], out var parsedValue)
            ? parsedValue
            : null;
        if (headerValue is null)
        {
            return AuthenticateResult.NoResult();
        }

        // Attempt to parse access token into a guid or do nothing and let next scheme try it
        var isValidAccessToken = Guid.TryParse(headerValue.ToString(), out var accessToken);
        if (!isValidAccessToken)
        {
            return AuthenticateResult.NoResult();
        }

        var apiToken = await _apiKeyService.GetApiTokenAsync(accessToken);
        if (apiToken is null)
        {
            // Token not found fail
            return AuthenticateResult.Fail("Token not found");
        }

        if (apiToken.IsDisabled)
        {
            // Token is disabled
            return AuthenticateResult.Fail("Token is disabled");
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, apiToken.Name)
        };
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return AuthenticateResult.Success(ticket);
    }
}
