/*
 * Serves basic-auth users from a list passed to the constructor, with the same lookups as
 * AppSettingsBasicAuthenticationService. Unlike that class, it does no validation or logging, so
 * the list is used exactly as given.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using System.Security.Cryptography;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services;

public class BasicAuthenticationService : IBasicAuthenticationService
{
    private readonly IReadOnlyCollection<BasicAuthUser> _basicAuthUsers;

    public BasicAuthenticationService(IReadOnlyCollection<BasicAuthUser> basicAuthUsers)
    {
        _basicAuthUsers = basicAuthUsers;
    }

    public Task<BasicAuthUser?> GetUserAsync(string user, string password, CancellationToken cancellationToken)
    {
        // A match needs an exact UserName and a constant-time password comparison. A null stored
        // password never matches.
        return Task.FromResult(_basicAuthUsers.FirstOrDefault(i => i.UserName == user && PasswordMatches(i.Password, password)));
    }

    private static bool PasswordMatches(string? expected, string actual)
    {
        if (expected is null || actual is null)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    public Task<BasicAuthUser?> GetUserByNameAsync(string name, CancellationToken cancellationToken)
    {
        return Task.FromResult(_basicAuthUsers.FirstOrDefault(i => i.Name == name));
    }

    public async Task<BasicAuthUser?> GetDefaultUserAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Finds the entry named "DefaultUser", or returns null if there is none.
        return _basicAuthUsers.FirstOrDefault(i => i.Name == "DefaultUser");
    }
}
