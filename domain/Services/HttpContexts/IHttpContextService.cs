using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;

public interface IHttpContextService
{
    Task<HttpContext> GetHttpContextAsync(CancellationToken cancellationToken = default);
}
