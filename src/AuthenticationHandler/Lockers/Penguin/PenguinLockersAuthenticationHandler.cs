/*
 * Authenticates requests whose Authorization header parameter equals a bearer token configured in
 * AuthenticationOptions, granting a fixed principal named after the scheme. The token and the
 * ticket are set in the constructor; each request parses the header and compares. Because the
 * Basic handler reads the same header, a Basic header reaching this handler fails here instead of
 * giving NoResult.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.Lockers.Penguin
{
    public class PenguinLockersAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly string _bearerToken;
        private readonly AuthenticationTicket _successTicket;

        public PenguinLockersAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IOptions<AuthenticationOptions> authenticationOptions) : base(options, logger, encoder, clock)
        {
            if (authenticationOptions == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (authenticationOptions.Value == null)
            {
                throw new ArgumentNullException(nameof(authenticationOptions.Value));
            }
            // Null when the Penguin credentials are absent; requests then fail as not configured.
            _bearerToken = authenticationOptions.Value.PenguinLockersCredentials?.BearerToken;


            var claims = new[] {
                new Claim(ClaimTypes.Name, PenguinLockersAuthenticationDefaults.Scheme)
            };
            var identity = new ClaimsIdentity(claims, PenguinLockersAuthenticationDefaults.Scheme);
            var principal = new ClaimsPrincipal(identity);
            // Built once and shared by every successful request.
            _successTicket = new AuthenticationTicket(principal, PenguinLockersAuthenticationDefaults.Scheme);
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey(PenguinLockersAuthenticationDefaults.HeaderName))
            {
                return AuthenticateResult.NoResult();
            }

            if (!AuthenticationHeaderValue.TryParse(Request.Headers[PenguinLockersAuthenticationDefaults.HeaderName], out var headerValue))
            {
                // Unlike a missing header, an unparsable one fails rather than deferring to other
                // schemes.
                return AuthenticateResult.Fail("Invalid authentication header");
            }

            // This must run before the comparison: a header with no parameter compares as an empty
            // string, so an empty token would otherwise match it. A whitespace-only token is not
            // rejected here.
            if (string.IsNullOrEmpty(_bearerToken))
            {
                return AuthenticateResult.Fail("Authentication is not configured");
            }

            // Only the parameter is compared, so any scheme word before the token is accepted. The
            // bytes are compared in fixed time, case-sensitive.
            if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(headerValue.Parameter ?? string.Empty), Encoding.UTF8.GetBytes(_bearerToken)))
            {
                // Header "Bearer abc" matches only a configured token of exactly "abc".
                return AuthenticateResult.Success(_successTicket);
            }

            return await Task.FromResult(AuthenticateResult.Fail("Invalid authentication header"));
        }

    }
}
