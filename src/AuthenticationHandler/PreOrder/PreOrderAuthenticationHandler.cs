/*
 * Authenticates a request from the pre-order token header. With no header it returns no result, so
 * other schemes can decide. An unparsable or invalid token fails, and a valid one yields a
 * principal. The secret key is read once at construction and used for every request. Validation
 * and claim extraction run through the static pre-order validation service on the same header
 * text, validation first.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services.PreOrder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Authentication.AuthenticationHandler.PreOrder
{
    public class PreOrderAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly string _preOrderSecretKey;

        public PreOrderAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IOptions<AuthenticationOptions> authenticationOptions)
            : base(options, logger, encoder, clock)
        {
            if (authenticationOptions == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (authenticationOptions.Value == null)
            {
                throw new ArgumentNullException(nameof(authenticationOptions.Value));
            }

            // The null-conditional read leaves the key null when no pre-order credentials are
            // configured, and it is passed to validation as is.
            _preOrderSecretKey = authenticationOptions.Value.PreOrderCredentials?.SecretKey;
        }
     
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey(PreOrderAuthenticationDefaults.HeaderName))
            {
                return AuthenticateResult.NoResult();
            }

            // ToString below rebuilds the parsed header text, which validation and claim
            // extraction then treat as the token.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers[PreOrderAuthenticationDefaults.HeaderName],
                out AuthenticationHeaderValue headerValue))
            {
                return AuthenticateResult.Fail("Invalid authentication header");
            }

            if (PreOrderValidationService.IsTokenValid(_preOrderSecretKey, headerValue.ToString()))
            {
                // The name claim holds the scheme name, not a user value; payload claims are
                // appended after it.
                ICollection<Claim> claims = new List<Claim>()
                {
                    new Claim(ClaimTypes.Name, PreOrderAuthenticationDefaults.Scheme),
                };

                foreach (var item in PreOrderValidationService.GetClaims(headerValue.ToString()))
                {
                    // Values are stringified, so the boolean host flag becomes "True" or "False".
                    claims.Add(new Claim(item.Key, item.Value.ToString()));
                }

                var successTicket = new AuthenticationTicket(
                    new ClaimsPrincipal(new ClaimsIdentity(claims, PreOrderAuthenticationDefaults.Scheme)), PreOrderAuthenticationDefaults.Scheme);
                return AuthenticateResult.Success(successTicket);
            }

            return await Task.FromResult(AuthenticateResult.Fail("Invalid authentication header"));
        }
    }
}
