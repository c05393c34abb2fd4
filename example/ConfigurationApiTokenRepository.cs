using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;

namespace Weltetor.Wildcat.Authentication.Example;

/// <summary>
/// The web app's own store of API tokens, which the library leaves to its caller: here the ApiTokens
/// section of appsettings.json, keyed by the access token in lower case.
/// </summary>
public class ConfigurationApiTokenRepository : IApiTokenArchiveRepository
{
    private readonly Dictionary<string, ApiTokenDto> _apiTokens;

    public ConfigurationApiTokenRepository(IConfiguration configuration)
    {
        _apiTokens = configuration.GetSection("ApiTokens").Get<Dictionary<string, ApiTokenDto>>() ?? new();
    }

    public Task<ApiTokenDto?> GetByAccessTokenAsync(Guid accessToken, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_apiTokens.GetValueOrDefault(accessToken.ToString()));
    }
}
