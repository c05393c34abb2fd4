/*
 * Serves basic-auth users from the configured BasicCredentials.Users list. The constructor rejects
 * missing configuration, logs which entries pass BasicAuthUser.IsValidUser and which do not, and
 * keeps only the valid ones. Every lookup afterwards searches that fixed list.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Microsoft.Extensions.Options;
using Serilog;
using System.Security.Cryptography;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services;

public class AppSettingsBasicAuthenticationService : IBasicAuthenticationService
{
    private readonly IReadOnlyCollection<BasicAuthUser> _basicAuthUsers;

    public AppSettingsBasicAuthenticationService(ILogger logger, IOptions<AuthenticationOptions> options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (options.Value == null)
        {
            throw new ArgumentNullException(nameof(options.Value));
        }

        if (options.Value.BasicCredentials == null)
        {
            throw new ArgumentNullException(nameof(options.Value.BasicCredentials));
        }

        if (options.Value.BasicCredentials.Users == null)
        {
            throw new ArgumentNullException(nameof(options.Value.BasicCredentials.Users));
        }

        // Both queries are deferred and run again on each Any, Select and ToList. The final ToList
        // fixes the kept list.
        var validUsers = options.Value.BasicCredentials.Users.Where(user => BasicAuthUser.IsValidUser(user));
        var invalidUsers = options.Value.BasicCredentials.Users.Where(user => !BasicAuthUser.IsValidUser(user));

        if (validUsers.Any())
        {
            // Users are logged through ToString, which writes the name and id but not the
            // password.
            logger.Information("Valid basic auth users: {BasicAuthUsers}", string.Join(", ", validUsers.Select(user => user.ToString())));
        }
        else
        {
            logger.Information("No valid users configured.");
        }

        if (invalidUsers.Any())
        {
            logger.Warning("Invalid basic auth users: {BasicAuthUsers}", string.Join(", ", invalidUsers.Select(user => user.ToString())));
        }

        _basicAuthUsers = validUsers.ToList();
    }

    public Task<BasicAuthUser?> GetUserAsync(string user, string password, CancellationToken cancellationToken)
    {
        // Returns the first user whose UserName matches exactly and whose password passes the
        // constant-time comparison, or null if there is none.
        return Task.FromResult(_basicAuthUsers.FirstOrDefault(i => i.UserName == user && PasswordMatches(i.Password, password)));
    }

    private static bool PasswordMatches(string? expected, string actual)
    {
        if (expected is null || actual is null)
        {
            return false;
        }

        // FixedTimeEquals does not stop at the first differing byte, so the time taken does not
        // depend on how much of the password matched. Byte arrays of different lengths compare
        // false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    public Task<BasicAuthUser?> GetUserByNameAsync(string name, CancellationToken cancellationToken)
    {
        return Task.FromResult(_basicAuthUsers.FirstOrDefault(i => i.Name == name));
    }

    public async Task<BasicAuthUser?> GetDefaultUserAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The default user is the entry named exactly "DefaultUser". The result is null when no
        // such entry is configured.
        return _basicAuthUsers.FirstOrDefault(i => i.Name == "DefaultUser");
    }
}
