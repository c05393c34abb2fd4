using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.ApiTokens;

public interface IApiTokenService
{
    Task<ApiTokenDto?> GetApiTokenAsync(Guid accessToken, CancellationToken cancellationToken = default);
}
