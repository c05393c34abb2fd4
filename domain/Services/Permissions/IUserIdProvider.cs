using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Permissions;

public interface IUserIdProvider
{
    Task<UserProviderResult> GetProviderUserIdAsync(CancellationToken cancellationToken);
}

public record UserProviderResult(string? ProviderUserId, HttpContextTypes Type);
