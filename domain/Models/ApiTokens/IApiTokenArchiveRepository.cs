using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;

namespace Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;

/// <summary>
/// Stored API tokens; the application that uses the library provides it.
/// </summary>
public interface IApiTokenArchiveRepository
{
    Task<ApiTokenDto?> GetByAccessTokenAsync(Guid accessToken, CancellationToken cancellationToken = default);
}
