using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

/// <summary>
/// Manages the accounts and decodes the tokens of one authentication provider.
/// </summary>
public interface IAuthenticationProviderService
{
    Enums.AuthenticationProviders Provider { get; }

    Task<AuthenticationUser> CreateUserAsync(PersonalName name, EmailAddress email, Password password, bool? emailVerified = null);

    Task<AuthenticationUser?> GetUserByEmailAsync(EmailAddress email);

    Task<AuthenticationUser?> GetUserByProviderUserIdAsync(string providerUserId);

    Task UpdateUserAsync(string providerUserId, EmailAddress email, PersonalName name, bool? emailVerified = null);

    Task UpdateUserPasswordAsync(string providerUserId, Password password);

    Task DeleteUserAsync(string providerUserId);

    Task DisableUserAsync(string providerUserId, bool disabled);

    /// <summary>
    /// Returns null when the provider rejects the token.
    /// </summary>
    Task<DecodedToken?> DecodeTokenAsync(string token, CancellationToken cancellationToken);

    Task<string> CreateCustomTokenAsync(string uuid);

    /// <summary>
    /// Deletes the accounts this instance created.
    /// </summary>
    Task Reverse();

    Task<string> PasswordReset(EmailAddress email);

    Task<string> GenerateEmailVerificationLink(EmailAddress email);
}
