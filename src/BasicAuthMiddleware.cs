/*
 * Middleware that admits a request only when its Basic credentials resolve to the same user as the
 * service's default user; health-check and favicon paths skip the check. Each failure logs at
 * verbose level, sets 401 and returns without calling the next delegate, so the pipeline stops
 * there. The checks run in order: header parse, scheme, credential decode, user lookup and
 * validity, then a second lookup of the default user to compare ids.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace Weltetor.Wildcat.Authentication
{
    public class BasicAuthMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IBasicAuthenticationService _authenticationService;
        private readonly ILogger _logger;

        public BasicAuthMiddleware(RequestDelegate next,
            IBasicAuthenticationService authenticationService,
            ILogger logger)
        {
            _next = next;
            _authenticationService = authenticationService;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            // StartsWithSegments matches whole segments, so "/hc" and "/hc/ready" pass through but
            // "/hcx" is checked.
            if (context.Request.Path.StartsWithSegments("/hc") ||
                context.Request.Path.StartsWithSegments("/favicon.ico"))
            {
                await _next(context);
                return;
            }

            // A missing header gives an empty value that fails TryParse, so requests without
            // credentials get 401 here.
            if (!AuthenticationHeaderValue.TryParse(context.Request.Headers["Authorization"],
                out AuthenticationHeaderValue headerValue))
            {
                _logger.Verbose("Invalid Authorization header");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // The scheme match ignores case.
            if (!BasicAuthenticationDefaults.Scheme.Equals(headerValue.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Verbose("Not Basic authentication header");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var userAndPass = BasicAuthUser.GetUsernameAndPassword(headerValue.Parameter);

            if (!userAndPass.HasValue)
            {
                _logger.Verbose("Invalid authorization header value");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // The pair's key and value are passed as the two credential arguments of the lookup.
            var user = await _authenticationService.GetUserAsync(userAndPass.Value.Key, userAndPass.Value.Value);

            if (user == null ||
                !BasicAuthUser.IsValidUser(user))
            {
                _logger.Verbose("Invalid user");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var defaultUser = await _authenticationService.GetDefaultUserAsync(context.RequestAborted);

            // Any other valid user is rejected; only the default user's id passes.
            if (user.Id != defaultUser.Id)
            {
                _logger.Verbose("Not default user");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }


            await _next(context);
        }
    }
}
