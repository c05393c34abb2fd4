/*
 * Builds a snapshot of the current ASP.NET Core request for the domain layer and works out who
 * made it. The credential kind is read from the headers first, and it decides which lookup runs.
 * Bearer tokens go to the authentication provider, Access-Token GUIDs go to the API token
 * repository, and Basic credentials go to the basic authentication service. The snapshot is kept
 * in a field and returned again on later calls while the request still matches, so the lookups run
 * once per request shape.
 */
using Weltetor.Wildcat.Authentication.Services;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.Permissions;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using HttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;

namespace Weltetor.Wildcat.Authentication.HttpContexts;

public class HttpContextService : IHttpContextService, IUserIdProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAuthenticationProviderService _authenticationProviderService;
    private readonly IBasicAuthenticationService _basicAuthenticationService;
    private readonly IApiTokenArchiveRepository _apiTokenArchiveRepository;
    /// <summary>
    /// Cached snapshot. It is reused only while method, path, query string and credential kind all
    /// equal those of the live request, so a change to other headers alone does not rebuild it.
    /// </summary>
    private HttpContext? _httpContext;

    public HttpContextService(
        IHttpContextAccessor httpContextAccessor,
        IAuthenticationProviderService authenticationProviderService,
        IBasicAuthenticationService basicAuthenticationService,
        IApiTokenArchiveRepository apiTokenArchiveRepository)
    {
        _httpContextAccessor = httpContextAccessor;
        _authenticationProviderService = authenticationProviderService;
        _basicAuthenticationService = basicAuthenticationService;
        _apiTokenArchiveRepository = apiTokenArchiveRepository;
    }

    /// <summary>
    /// Decodes the bearer token again on every call instead of using the cached snapshot. The id is
    /// null for any request that is not a bearer request, and also when the provider is None.
    /// </summary>
    public async Task<UserProviderResult> GetProviderUserIdAsync(CancellationToken cancellationToken)
    {
        var token = await DecodeTokenAsync(cancellationToken);

        return new(token?.ProviderUserId, GetHttpContextType());
    }

    public async Task<HttpContext> GetHttpContextAsync(CancellationToken cancellationToken)
    {
        // Computed before the cache check because the credential kind is part of the match.
        var type = GetHttpContextType();

        if (_httpContext != null &&
            _httpContext.Method == _httpContextAccessor.HttpContext?.Request?.Method &&
            _httpContext.Path == _httpContextAccessor.HttpContext?.Request?.Path &&
            _httpContext.QueryString == _httpContextAccessor.HttpContext?.Request?.QueryString &&
            _httpContext.Type == type)
        {
            return _httpContext;
        }

        var headers = GetHeaders();

        // Exactly one credential slot of the snapshot is filled, the one matching the kind, and
        // the other two stay null. For None all three are null.
        switch (type)
        {
            case HttpContextTypes.Token:
                var bearerToken = await DecodeTokenAsync(cancellationToken);
                _httpContext = new(GetHttpContextRequestMethod(), GetHttpContextRequestPath(), GetHttpContextRequestQueryString(), GetHttpContextRequestIsHttps(), type, headers, bearerToken, null, null, GetItems());
                break;
            case HttpContextTypes.ApiToken:
                var apiToken = await GetApiTokenAsync(cancellationToken);
                _httpContext = new(GetHttpContextRequestMethod(), GetHttpContextRequestPath(), GetHttpContextRequestQueryString(), GetHttpContextRequestIsHttps(), type, headers, null, apiToken, null, GetItems());
                break;
            case HttpContextTypes.BasicAuth:
                var basicAuthUser = await GetBasicAuthUserAsync(cancellationToken);
                _httpContext = new(GetHttpContextRequestMethod(), GetHttpContextRequestPath(), GetHttpContextRequestQueryString(), GetHttpContextRequestIsHttps(), type, headers, null, null, basicAuthUser, GetItems());
                break;
            default:
                _httpContext = new(GetHttpContextRequestMethod(), GetHttpContextRequestPath(), GetHttpContextRequestQueryString(), GetHttpContextRequestIsHttps(), type, headers, null, null, null, GetItems());
                break;
        }

        // Connection details are attached after construction and are left unset when the request
        // has no connection object.
        if (_httpContextAccessor.HttpContext?.Connection != null)
        {
            _httpContext.SetConnection(new(
                _httpContextAccessor.HttpContext.Connection.Id,
                _httpContextAccessor.HttpContext.Connection.RemoteIpAddress?.ToString(),
                _httpContextAccessor.HttpContext.Connection.RemotePort,
                _httpContextAccessor.HttpContext.Connection.LocalIpAddress?.ToString(),
                _httpContextAccessor.HttpContext.Connection.LocalPort));
        }

        return _httpContext;
    }

    /// <summary>
    /// An Authorization header starting with bearer wins, then one starting with basic, then the
    /// presence of an Access-Token header. For example, "Basic ..." plus an Access-Token header
    /// gives BasicAuth. An Authorization header with any other scheme falls through to the
    /// Access-Token check.
    /// </summary>
    private HttpContextTypes GetHttpContextType()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            return HttpContextTypes.None;
        }

        string? authorizationHeader = _httpContextAccessor.HttpContext.Request.Headers["Authorization"];

        if (authorizationHeader != null)
        {
            if (authorizationHeader.StartsWith("bearer", StringComparison.OrdinalIgnoreCase))
            {
                return HttpContextTypes.Token;
            }

            if (authorizationHeader.StartsWith("basic", StringComparison.OrdinalIgnoreCase))
            {
                return HttpContextTypes.BasicAuth;
            }
        }

        if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey("Access-Token"))
        {
            return HttpContextTypes.ApiToken;
        }

        return HttpContextTypes.None;
    }

    /// <summary>
    /// This helper and the three below return neutral defaults when there is no current request: an
    /// empty string, a default PathString or QueryString, or false. That way a snapshot can still
    /// be built outside a request.
    /// </summary>
    private string GetHttpContextRequestMethod()
    {
        if (_httpContextAccessor.HttpContext == null || _httpContextAccessor.HttpContext.Request == null)
        {
            return string.Empty;
        }

        return _httpContextAccessor.HttpContext.Request.Method;
    }

    private PathString GetHttpContextRequestPath()
    {
        if (_httpContextAccessor.HttpContext == null || _httpContextAccessor.HttpContext.Request == null)
        {
            return new();
        }

        return _httpContextAccessor.HttpContext.Request.Path;
    }

    private QueryString GetHttpContextRequestQueryString()
    {
        if (_httpContextAccessor.HttpContext == null || _httpContextAccessor.HttpContext.Request == null)
        {
            return new();
        }

        return _httpContextAccessor.HttpContext.Request.QueryString;
    }

    private bool GetHttpContextRequestIsHttps()
    {
        if (_httpContextAccessor.HttpContext == null || _httpContextAccessor.HttpContext.Request == null)
        {
            return false;
        }

        return _httpContextAccessor.HttpContext.Request.IsHttps;
    }

    private IReadOnlyDictionary<string, string> GetHeaders()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            return new Dictionary<string, string>();
        }

        // Keys are lowercased so callers look headers up by lowercase name. The header collection
        // is case-insensitive, so no two keys collide after lowering. A header with several values
        // becomes one comma-joined string.
        var headers = new Dictionary<string, string>();

        foreach (var header in _httpContextAccessor.HttpContext.Request.Headers)
        {
            headers.Add(header.Key.ToLower(), header.Value!);
        }

        return headers;
    }

    private Dictionary<object, object?>? GetItems()
    {
        if (_httpContextAccessor?.HttpContext?.Items == null)
        {
            return null;
        }

        // Shallow copy: the dictionary is new, but its keys and values are the same objects as in
        // the request's Items.
        var items = new Dictionary<object, object?>(_httpContextAccessor.HttpContext.Items.Count);

        foreach (var pair in _httpContextAccessor.HttpContext.Items)
        {
            items.Add(pair.Key, pair.Value);
        }

        return items;
    }

    private async Task<IDecodedToken?> DecodeTokenAsync(CancellationToken cancellationToken)
    {
        if (GetHttpContextType() == HttpContextTypes.Token)
        {
            // Returning null here matters because the default provider reports None and throws
            // NotSupportedException from DecodeTokenAsync.
            if (_authenticationProviderService.Provider == Domain.Abstractions.Enums.AuthenticationProviders.None)
            {
                return null;
            }

            var token = (string)_httpContextAccessor.HttpContext!.Request.Headers["Authorization"]!;
            // Strips the scheme case-insensitively, so "Bearer abc" becomes "abc". Every
            // occurrence of "bearer " is removed, not only the leading one.
            token = token.Replace("bearer ", string.Empty, StringComparison.OrdinalIgnoreCase);

            return await _authenticationProviderService.DecodeTokenAsync(token, cancellationToken);
        }

        return null;
    }

    private async Task<ApiTokenDto?> GetApiTokenAsync(CancellationToken cancellationToken)
    {
        // Only reached for the ApiToken kind, so the header exists. A value that is not a GUID
        // yields null without querying the repository.
        if (Guid.TryParse((string)_httpContextAccessor.HttpContext!.Request.Headers["Access-Token"]!, out var accessToken))
        {
            return await _apiTokenArchiveRepository.GetByAccessTokenAsync(accessToken, cancellationToken);
        }

        return null;
    }

    private async Task<IBasicAuthUser?> GetBasicAuthUserAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // Parameter is the text after the scheme. A header that does not parse, or that has no
        // parameter, yields null.
        if (!AuthenticationHeaderValue.TryParse((string)_httpContextAccessor.HttpContext!.Request.Headers["Authorization"]!, out var authenticationHeaderValue))
        {
            return null;
        }

        var usernameAndPassword = BasicAuthUser.GetUsernameAndPassword(authenticationHeaderValue.Parameter);
        if (usernameAndPassword is null)
        {
            return null;
        }

        // Key is the user name and Value is the password, split at the first colon.
        return await _basicAuthenticationService.GetUserAsync(usernameAndPassword.Value.Key, usernameAndPassword.Value.Value, cancellationToken);
    }
}
