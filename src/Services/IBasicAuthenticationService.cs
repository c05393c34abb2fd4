/*
 * Declares how a BasicAuthUser is found: by name and password, as the Basic handler does, by name
 * alone, or as a default.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.Authentication.Services
{
    public interface IBasicAuthenticationService
    {
        Task<BasicAuthUser> GetUserAsync(string user, string password, CancellationToken cancellationToken = default);

        Task<BasicAuthUser> GetUserByNameAsync(string name, CancellationToken cancellationToken);

        Task<BasicAuthUser> GetDefaultUserAsync(CancellationToken cancellationToken);
    }
}
