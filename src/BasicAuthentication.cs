/*
 * Authenticates requests that send HTTP Basic credentials in the Authorization header. The handler
 * acts only when the header's scheme is Basic. It splits the parameter into a username and
 * password and asks the authentication service for the matching user. A valid user is stored in
 * HttpContext.Items under "BasicAuthUser" and named in a single Name claim, and HttpContextService
 * later copies those items. When challenged, the handler names the Basic scheme before the base
 * class writes its response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication
{
    public class BasicAuthenticationDefaults
    {
        public const string Scheme = "Basic";
        public const string HeaderName = "Authorization";
    }

    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IBasicAuthenticationService _authenticationService;

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IBasicAuthenticationService authenticationService)
            : base(options, logger, encoder, clock)
        {
            _authenticationService = authenticationService;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey(BasicAuthenticationDefaults.HeaderName))
            {
                // Authorization is missing then continue
                return AuthenticateResult.NoResult();
            }

            // Get authorization key
            var headerValue = AuthenticationHeaderValue.TryParse(
                Request.Headers[BasicAuthenticationDefaults.HeaderName],
                out var parsedValue)
                ? parsedValue
                : null;
            if (headerValue is null)
            {
                return AuthenticateResult.NoResult();
            }

            // The comparison ignores case, so "basic" and "BASIC" both match. A Bearer header
            // returns NoResult here so another scheme can take it.
            if (!string.Equals(BasicAuthenticationDefaults.Scheme, headerValue.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                // Not Basic auth then continue
                return AuthenticateResult.NoResult();
            }

            try
            {
                // GetUsernameAndPassword returns an optional pair whose Key is used as the
                // username and Value as the password. No value means the parameter could not be
                // split, which fails the scheme instead of passing the request on.
                var userAndPass = BasicAuthUser.GetUsernameAndPassword(headerValue.Parameter);
                if (!userAndPass.HasValue)
                {
                    return AuthenticateResult.Fail("Invalid Basic authentication header");
                }

                var basicAuthUser = await _authenticationService.GetUserAsync(userAndPass.Value.Key, userAndPass.Value.Value);
                if (!BasicAuthUser.IsValidUser(basicAuthUser))
                {
                    return AuthenticateResult.Fail("Invalid username or password");
                }

                // Add basic user to context for controllers etc
                Request.HttpContext.Items.Add("BasicAuthUser", basicAuthUser);

                // Successfully authenticated
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Name, userAndPass.Value.Key)
                };
                var identity = new ClaimsIdentity(claims, Scheme.Name);
                var principal = new ClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(principal, Scheme.Name);

                return AuthenticateResult.Success(ticket);
            }
            catch (Exception ex)
            {
                // Any exception from splitting the credentials, the service lookup or storing the
                // item is logged and turned into a failure whose message carries no detail.
                Logger.LogError(ex, "Basic auth exception");
                return AuthenticateResult.Fail("Invalid");
            }
        }

        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // The header is set before the base class produces the challenge response, so the
            // client learns which scheme and realm to answer with.
            Response.Headers["WWW-Authenticate"] = $"{BasicAuthenticationDefaults.Scheme} realm=\"wildcat\", charset=\"UTF-8\"";
            await base.HandleChallengeAsync(properties);
        }
    }
}
