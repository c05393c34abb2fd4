/*
 * Authenticates requests signed with an HMAC-SHA256 value in the
 * X-Server-Authorization-Hmac-Sha256 header, using a shared key from AuthenticationOptions and
 * HmacValidationService to check the request. The key and a fixed success ticket are set up in the
 * constructor; each request then only parses the header and validates it. A missing header gives
 * NoResult, while an unparsable header, a missing key or a failed check gives Fail.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services.Hmac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.Deliverect
{
    public class DeliverectHmacAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly string _deliverectHmacKey;
        private readonly AuthenticationTicket _successTicket;

        public DeliverectHmacAuthenticationHandler(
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
            // May be null when the Deliverect credentials are absent; this is checked per request,
            // not here.
            _deliverectHmacKey = authenticationOptions.Value.DeliverectCredentials?.HmacKey;

            // The ticket names the scheme, not a caller, and is reused by every successful
            // request.
            var claims = new[] {
                new Claim(ClaimTypes.Name, DeliverectHmacAuthenticationDefaults.Scheme)
            };
            var identity = new ClaimsIdentity(claims, DeliverectHmacAuthenticationDefaults.Scheme);
            var principal = new ClaimsPrincipal(identity);
            _successTicket = new AuthenticationTicket(principal, DeliverectHmacAuthenticationDefaults.Scheme);
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey(DeliverectHmacAuthenticationDefaults.HeaderName))
            {
                return AuthenticateResult.NoResult();
            }

            if (!AuthenticationHeaderValue.TryParse(Request.Headers[DeliverectHmacAuthenticationDefaults.HeaderName], out var headerValue))
            {
                return AuthenticateResult.Fail("Invalid authentication header");
            }

            // Whitespace-only keys also count as not configured.
            if (string.IsNullOrWhiteSpace(_deliverectHmacKey))
            {
                return AuthenticateResult.Fail("Authentication is not configured");
            }

            // The whole header value, scheme and parameter rejoined by ToString, is passed as the
            // signature, and the key as its UTF-8 bytes.
            if (HmacValidationService.IsHmacValid(Request, Encoding.UTF8.GetBytes(_deliverectHmacKey), headerValue.ToString()))
            {
                return AuthenticateResult.Success(_successTicket);
            }

            return await Task.FromResult(AuthenticateResult.Fail("Invalid authentication header"));
        }
    }
}
