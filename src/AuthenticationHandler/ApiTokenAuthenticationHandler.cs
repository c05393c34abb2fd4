/*
 * Authenticates a request by a GUID access token read from the Access-Token header and looked up
 * through the token archive repository. A missing or unparsable header gives NoResult, so other
 * schemes can still handle the request, while an unknown or disabled token gives Fail. On success
 * the principal holds one Name claim set to the stored token's name.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication.AuthenticationHandler;

public class ApiTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IApiTokenArchiveRepository _apiTokenArchiveRepository;

    public ApiTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock,
        IApiTokenArchiveRepository apiTokenArchiveRepository)
        : base(options, logger, encoder, clock)
    {
        _apiTokenArchiveRepository = apiTokenArchiveRepository;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.ContainsKey(ApiTokenAuthenticationDefaults.HeaderName))
        {
            return AuthenticateResult.NoResult();
        }

        if (!AuthenticationHeaderValue.TryParse(Request.Headers[ApiTokenAuthenticationDefaults.HeaderName], out var headerValue))
        {
            return AuthenticateResult.NoResult();
        }

        // ToString rejoins scheme and parameter, so a bare GUID, parsed as the scheme, comes back
        // whole, while a value with a word before the GUID yields both parts, which Guid.TryParse
        // rejects.
        if (!Guid.TryParse(headerValue.ToString(), out var accessToken))
        {
            return AuthenticateResult.NoResult();
        }

        var apiToken = await _apiTokenArchiveRepository.GetByAccessTokenAsync(accessToken);
        if (apiToken == null)
        {
            return AuthenticateResult.Fail("Token not found");
        }
        if (apiToken.IsDisabled)
        {
            return AuthenticateResult.Fail("Token is disabled");
        }

        var claims = new[] {
            new Claim(ClaimTypes.Name, apiToken.Name)
        };
        // A non-empty authentication type makes the identity count as authenticated.
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return AuthenticateResult.Success(ticket);
    }
}
