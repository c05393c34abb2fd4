/*
 * Builds a snapshot of the current ASP.NET Core request in the domain's own HttpContext model,
 * including which kind of credential it carries and the credential itself. GetHttpContextAsync
 * first checks whether the snapshot held in _httpContext still matches the live request. If it
 * does not, it classifies the request through GetHttpContextType and loads only the matching
 * credential: a decoded bearer token, an API token record or a Basic user. The request getters
 * fall back to empty or default values when no request exists. DecodeTokenAsync repeats the
 * classification, while the other two credential loaders read the live request directly.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Services;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.ApiTokens;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Microsoft.AspNetCore.Http;
using HttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;

namespace Weltetor.Wildcat.Authentication.ClientContexts
{
    public class HttpContextService : IHttpContextService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IAuthenticationProviderService _authenticationProviderService;
        private readonly IApiTokenService _apiTokenService;
        private readonly IBasicAuthenticationService _basicAuthenticationService;
        /// <summary>
        /// Holds the last snapshot this instance built. It is reused while the method, path and
        /// query string stay the same and is overwritten otherwise.
        /// </summary>
        private HttpContext _httpContext;

        public HttpContextService(
            IHttpContextAccessor httpContextAccessor,
            IAuthenticationProviderService authenticationProviderService,
            IApiTokenService apiTokenService,
            IBasicAuthenticationService basicAuthenticationService)
        {
            _httpContextAccessor = httpContextAccessor;
            _authenticationProviderService = authenticationProviderService;
            _apiTokenService = apiTokenService;
            _basicAuthenticationService = basicAuthenticationService;
        }

        public async Task<HttpContext> GetHttpContextAsync(CancellationToken cancellationToken)
        {
            // Check if already cached
            if (_httpContext is not null
                && _httpContext.Method == _httpContextAccessor.HttpContext?.Request?.Method
                && _httpContext.Path == _httpContextAccessor.HttpContext?.Request?.Path
                && _httpContext.QueryString == _httpContextAccessor.HttpContext?.Request?.QueryString)
            {
                return _httpContext;
            }

            // Determine the client context type
            var type = GetHttpContextType();
            var headers = GetHeaders();

            // Each branch fills only the credential argument that fits the type and passes null
            // for the other two. The default branch, used for None, carries no credential at all.
            switch (type)
            {
                case HttpContextTypes.Token:
                    var decodedToken = await DecodeTokenAsync(cancellationToken);
                    _httpContext = new HttpContext(
                        GetHttpContextRequestMethod(),
                        GetHttpContextRequestPath(),
                        GetHttpContextRequestQueryString(),
                        GetHttpContextRequestIsHttps(),
                        type,
                        headers,
                        decodedToken,
                        null,
                        null,
                        GetItems());
                    break;
                case HttpContextTypes.ApiToken:
                    var apiToken = await GetApiTokenAsync(cancellationToken);
                    _httpContext = new HttpContext(
                        GetHttpContextRequestMethod(),
                        GetHttpContextRequestPath(),
                        GetHttpContextRequestQueryString(),
                        GetHttpContextRequestIsHttps(),
                        type,
                        headers,
                        null,
                        apiToken,
                        null,
                        GetItems());
                    break;
                case HttpContextTypes.BasicAuth:
                    var basicAuthUser = await GetBasicAuthUserAsync(cancellationToken);
                    _httpContext = new HttpContext(
                        GetHttpContextRequestMethod(),
                        GetHttpContextRequestPath(),
                        GetHttpContextRequestQueryString(),
                        GetHttpContextRequestIsHttps(),
                        type,
                        headers,
                        null,
                        null,
                        basicAuthUser,
                        GetItems());
                    break;
                default:
                    _httpContext = new HttpContext(
                        GetHttpContextRequestMethod(),
                        GetHttpContextRequestPath(),
                        GetHttpContextRequestQueryString(),
                        GetHttpContextRequestIsHttps(),
                        type,
                        headers,
                        null,
                        null,
                        null,
                        GetItems());
                    break;
            }

            return _httpContext;
        }

        #region Private methods

        private HttpContextTypes GetHttpContextType()
        {
            if (_httpContextAccessor.HttpContext is null)
            {
                // Unknown calling context
                return HttpContextTypes.None;
            }

            const string bearerPrefix = "bearer";
            const string basicPrefix = "basic";
            // The explicit string conversion of the header values gives null when the header is
            // absent, and the next check relies on that.
            var authHeader = (string)_httpContextAccessor.HttpContext.Request.Headers["Authorization"];
            if (authHeader is not null)
            {
                // Bearer is tested before Basic, and both before Access-Token. A request whose
                // Authorization header holds either scheme is never classified as ApiToken, even
                // if it also sends Access-Token. Any other Authorization scheme falls through to
                // the Access-Token check.
                if (authHeader.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Use token authentication
                    return HttpContextTypes.Token;
                }

                if (authHeader.StartsWith(basicPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Use basic authentication
                    return HttpContextTypes.BasicAuth;
                }
            }

            // Find api key in headers
            if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey("Access-Token"))
            {
                return HttpContextTypes.ApiToken;
            }

            return HttpContextTypes.None;
        }

        private string GetHttpContextRequestMethod()
        {
            // This getter and the next three return empty or default values outside a request, so
            // a snapshot can still be built when no HttpContext is available.
            if (_httpContextAccessor.HttpContext is null
                || _httpContextAccessor.HttpContext.Request is null)
            {
                return string.Empty;
            }

            return _httpContextAccessor.HttpContext.Request.Method;
        }

        private PathString GetHttpContextRequestPath()
        {
            if (_httpContextAccessor.HttpContext is null
                || _httpContextAccessor.HttpContext.Request is null)
            {
                return default;
            }

            return _httpContextAccessor.HttpContext.Request.Path;
        }

        private QueryString GetHttpContextRequestQueryString()
        {
            if (_httpContextAccessor.HttpContext is null
                || _httpContextAccessor.HttpContext.Request is null)
            {
                return default;
            }

            return _httpContextAccessor.HttpContext.Request.QueryString;
        }

        private bool GetHttpContextRequestIsHttps()
        {
            if (_httpContextAccessor.HttpContext is null
                || _httpContextAccessor.HttpContext.Request is null)
            {
                return false;
            }

            return _httpContextAccessor.HttpContext.Request.IsHttps;
        }

        private IReadOnlyDictionary<string, string> GetHeaders()
        {
            if (_httpContextAccessor.HttpContext is null)
            {
                return new Dictionary<string, string>();
            }

            var headers = new Dictionary<string, string>();
            foreach (var header in _httpContextAccessor.HttpContext.Request.Headers)
            {
                // Keys are lowercased so callers can look them up in one casing. Several values
                // for one header are joined into a single comma-separated string by the
                // StringValues conversion.
                headers.Add(header.Key.ToLower(), header.Value);
            }

            return headers;
        }

        private Dictionary<object, object> GetItems()
        {
            // Unlike GetHeaders, this returns null rather than an empty dictionary when there is
            // no request.
            if (_httpContextAccessor?.HttpContext?.Items is null)
            {
                return null;
            }

            // The copy is taken at this moment, so items such as the "BasicAuthUser" entry added
            // by the Basic handler appear only if authentication ran before this call.
            var items = new Dictionary<object, object>(_httpContextAccessor.HttpContext.Items.Count);
            foreach (var item in _httpContextAccessor.HttpContext.Items)
            {
                items.Add(item.Key, item.Value);
            }

            return items;
        }

        private async Task<IDecodedToken> DecodeTokenAsync(CancellationToken cancellationToken)
        {
            // The classification is repeated here rather than passed in, so this method returns
            // null for anything other than a bearer request.
            var type = GetHttpContextType();

            const string bearerPrefix = "bearer ";
            switch (type)
            {
                case HttpContextTypes.Token:
                    // The None provider has nothing to decode bearer tokens with, so a bearer
                    // caller gets a null decoded token.
                    if (_authenticationProviderService.Provider == Domain.Abstractions.Enums.AuthenticationProviders.None)
                    {
                        return null;
                    }

                    var token = (string)_httpContextAccessor.HttpContext.Request.Headers["Authorization"];
                    // This removes every case-insensitive occurrence of "bearer " together with
                    // its space. For example, "Bearer abc.def" becomes "abc.def" before it goes to
                    // the provider.
                    token = token.Replace(bearerPrefix, string.Empty, StringComparison.OrdinalIgnoreCase);
                    return await _authenticationProviderService.DecodeTokenAsync(token, cancellationToken);
            }

            return null;
        }

        private async Task<ApiTokenDto> GetApiTokenAsync(CancellationToken cancellationToken)
        {
            // Unlike the ApiToken handler, this passes the raw header text straight to
            // Guid.TryParse without AuthenticationHeaderValue parsing. A value that is not a GUID
            // yields a null token.
            var isTokenValidGuid = Guid.TryParse((string)_httpContextAccessor.HttpContext.Request.Headers["Access-Token"], out var accessToken);
            if (isTokenValidGuid)
            {
                return await _apiTokenService.GetApiTokenAsync(accessToken, cancellationToken);
            }

            return null;
        }

        private async Task<IBasicAuthUser> GetBasicAuthUserAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // No scheme check is needed here because GetHttpContextType returns BasicAuth only
            // when the header starts with "basic". A header that fails to parse or split gives a
            // null user.
            var headerValue = AuthenticationHeaderValue.TryParse((string)_httpContextAccessor.HttpContext.Request.Headers["Authorization"], out var parsedValue)
                ? parsedValue
                : null;
            if (headerValue is null)
            {
                return null;
            }

            var userAndPass = BasicAuthUser.GetUsernameAndPassword(headerValue.Parameter);
            if (!userAndPass.HasValue)
            {
                return null;
            }

            return await _basicAuthenticationService.GetUserAsync(userAndPass.Value.Key, userAndPass.Value.Value, cancellationToken);
        }

        #endregion
    }
}
