/*
 * Authenticates requests carrying an Authorization header with the Basic scheme, resolving the
 * decoded user name and password through IBasicAuthenticationService. Headers that are absent,
 * unparsable or of another scheme give NoResult, leaving them to other handlers registered on the
 * same header. A found, valid user is stored in HttpContext.Items under "BasicAuthUser" and
 * becomes the principal's Name claim; a challenge adds a Basic WWW-Authenticate header.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication.AuthenticationHandler
{
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IBasicAuthenticationService _authenticationService;

        public BasicAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IBasicAuthenticationService authenticationService) : base(options, logger, encoder, clock)
        {
            _authenticationService = authenticationService;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey(BasicAuthenticationDefaults.HeaderName))
            {
                return AuthenticateResult.NoResult();
            }

            if (!AuthenticationHeaderValue.TryParse(Request.Headers[BasicAuthenticationDefaults.HeaderName], out var headerValue))
            {
                return AuthenticateResult.NoResult();
            }

            // Compared case-insensitively, so "basic" and "BASIC" both match.
            if (!BasicAuthenticationDefaults.Scheme.Equals(headerValue.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateResult.NoResult();
            }

            try
            {
                var userAndPass = BasicAuthUser.GetUsernameAndPassword(headerValue.Parameter);
                if (userAndPass == null)
                {
                    return AuthenticateResult.Fail("Invalid Basic authentication header");
                }

                // The default token means this lookup is not canceled when the request is aborted.
                var apiUser = await _authenticationService.GetUserAsync(userAndPass.Value.Key, userAndPass.Value.Value, default);
                if (!BasicAuthUser.IsValidUser(apiUser))
                {
                    return AuthenticateResult.Fail("Invalid username or password");
                }

                // Items.Add throws if the key is already set, and the catch below turns that into
                // a failure.
                Request.HttpContext.Items.Add("BasicAuthUser", apiUser);

                var claims = new[] {
                    new Claim(ClaimTypes.Name, userAndPass.Value.Key)
                };
                var identity = new ClaimsIdentity(claims, Scheme.Name);
                var principal = new ClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(principal, Scheme.Name);

                return AuthenticateResult.Success(ticket);
            }
            catch (Exception error)
            {
                // Any exception from decoding the header or from the lookup ends as a generic
                // failure, with details only in the log.
                Logger.LogError(error, "Basic auth exception");
                return AuthenticateResult.Fail("Invalid");
            }
        }

        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // Set before the base challenge, which sets the 401 status, so clients know to offer
            // Basic credentials.
            Response.Headers["WWW-Authenticate"] = "Basic realm=\"wildcat\", charset=\"UTF-8\"";
            await base.HandleChallengeAsync(properties);
        }
    }
}
