/*
 * Implements the provider interface with Provider reporting None, while every other member throws
 * NotSupportedException. Callers check Provider first: HttpContextService returns a null token for
 * None instead of calling DecodeTokenAsync. Bearer requests therefore still get a snapshot, just
 * without a decoded token.
 */
using Weltetor.Wildcat.Domain.Abstractions.Enums;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;

namespace Weltetor.Wildcat.Authentication.Services.Defaults;

public class DefaultAuthenticationProviderService : IAuthenticationProviderService
{
    /// <summary>
    /// None is the value callers compare against so they can skip every member below.
    /// </summary>
    public AuthenticationProviders Provider => AuthenticationProviders.None;

    public Task<string> CreateCustomTokenAsync(string uuid)
    {
        throw new NotSupportedException();
    }

    public Task<AuthenticationUser> CreateUserAsync(PersonalName name, EmailAddress email, Password password, bool? emailVerified = null)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Reached only if a caller skips the Provider check. HttpContextService makes that check.
    /// </summary>
    public Task<DecodedToken?> DecodeTokenAsync(string token, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task DeleteUserAsync(string providerUserId)
    {
        throw new NotSupportedException();
    }

    public Task DisableUserAsync(string providerUserId, bool disabled)
    {
        throw new NotSupportedException();
    }

    public Task<string> GenerateEmailVerificationLink(EmailAddress email)
    {
        throw new NotSupportedException();
    }

    public Task<AuthenticationUser?> GetUserByEmailAsync(EmailAddress email)
    {
        throw new NotSupportedException();
    }

    public Task<AuthenticationUser?> GetUserByProviderUserIdAsync(string providerUserId)
    {
        throw new NotSupportedException();
    }

    public Task<string> PasswordReset(EmailAddress email)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Like the other members, Reverse has no behaviour here and always throws.
    /// </summary>
    public Task Reverse()
    {
        throw new NotSupportedException();
    }

    public Task UpdateUserAsync(string providerUserId, EmailAddress email, PersonalName name, bool? emailVerified = null)
    {
        throw new NotSupportedException();
    }

    public Task UpdateUserPasswordAsync(string providerUserId, Password password)
    {
        throw new NotSupportedException();
    }
}
