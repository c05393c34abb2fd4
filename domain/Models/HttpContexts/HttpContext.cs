using Microsoft.AspNetCore.Http;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

namespace Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

/// <summary>
/// A description of the current request and of its caller.
/// </summary>
public class HttpContext
{
    public HttpContext(
        string method,
        PathString path,
        QueryString queryString,
        bool isHttps,
        HttpContextTypes type,
        IReadOnlyDictionary<string, string> headers,
        IDecodedToken? decodedToken,
        ApiTokenDto? apiToken,
        IBasicAuthUser? basicAuthUser,
        Dictionary<object, object?>? items)
    {
        Method = method;
        Path = path;
        QueryString = queryString;
        IsHttps = isHttps;
        Type = type;
        Headers = headers;
        DecodedToken = decodedToken;
        ApiToken = apiToken;
        BasicAuthUser = basicAuthUser;
        Items = items;
    }

    public string Method { get; }

    public PathString Path { get; }

    public QueryString QueryString { get; }

    public bool IsHttps { get; }

    public HttpContextTypes Type { get; }

    public IReadOnlyDictionary<string, string> Headers { get; }

    public IDecodedToken? DecodedToken { get; }

    public ApiTokenDto? ApiToken { get; }

    public IBasicAuthUser? BasicAuthUser { get; }

    public Dictionary<object, object?>? Items { get; }

    public HttpContextConnection? Connection { get; private set; }

    public void SetConnection(HttpContextConnection connection)
    {
        Connection = connection;
    }
}

public record HttpContextConnection(string Id, string? RemoteIpAddress, int RemotePort, string? LocalIpAddress, int LocalPort);
