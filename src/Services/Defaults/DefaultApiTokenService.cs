/*
 * Answers every API token lookup with no match, so callers always receive null whatever access
 * token they pass.
 */
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.ApiTokens;

namespace Weltetor.Wildcat.Authentication.Services.Defaults;

public partial class DefaultApiTokenService : IApiTokenService
{
    public Task<ApiTokenDto?> GetApiTokenAsync(Guid accessToken, CancellationToken cancellationToken)
    {
        // Hands back an already completed task, and the cancellation token is never checked.
        return Task.FromResult<ApiTokenDto?>(null);
    }
}
