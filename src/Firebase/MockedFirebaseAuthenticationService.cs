/*
 * Stands in for the Firebase authentication provider with one fixed identity: every user lookup,
 * user creation and token decode returns the same user id, name and email held in the readonly
 * fields, whatever arguments are passed. Delete, disable, update and password operations complete
 * at once without effect, the link methods return empty strings, and custom token creation throws.
 * GetAuthenticationUser builds the shared user record, so the user-returning methods and
 * DecodeTokenAsync describe the same identity.
 */
using Weltetor.Wildcat.Domain.Abstractions.Enums;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;

namespace Weltetor.Wildcat.Authentication.Firebase;

public class MockedFirebaseAuthenticationService : IAuthenticationProviderService
{
    /// <summary>
    /// Used both as the provider id of the single ProviderInfo entry and as the decoded token's
    /// issuer.
    /// </summary>
    private readonly string _providerId = "password";
    private readonly string _providerUserId = "mock-provider-user-id";
    private readonly EmailAddress _email = new EmailAddress("test.user@mail.example");
    private readonly Name _name = new Name("Test User");

    public AuthenticationProviders Provider => AuthenticationProviders.Firebase;

    public Task<string> CreateCustomTokenAsync(
        string uuid)
    {
        // Every call fails with NotSupportedException, so code that mints custom tokens cannot run
        // against this class.
        throw new System.NotSupportedException();
    }

    public Task<AuthenticationUser> CreateUserAsync(
        PersonalName name,
        EmailAddress email,
        Password password,
        bool? emailVerified = null)
    {
        // The arguments are ignored; the returned user carries the fixed fields, not the given
        // name or email.
        return Task.FromResult(GetAuthenticationUser());
    }

    public async Task<DecodedToken> DecodeTokenAsync(
        string token,
        CancellationToken cancellationToken)
    {
        var providerUserId = _providerUserId;
        var provider = AuthenticationProviders.Firebase;
        // Unix seconds of the moment one day from now, wrapped as a TimeSpan since the epoch, so
        // the token reads as expiring about 24 hours after decoding.
        var exp = TimeSpan.FromSeconds(DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds());
        var issuer = _providerId;

        // All three role flags are true and auth_time is set one minute before the current time.
        var claims = new Dictionary<string, object>
        {
            {"user_id", _providerUserId},
            {"name", _name.Value},
            {"email", _email.Email},
            {"email_verified", true},
            {"superadmin", true},
            {"admin", true},
            {"appuser", true},
            {"auth_time", DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()}
        };

        // The token string is never read, so any input decodes to this same identity.
        return await Task.FromResult(new DecodedToken(
            providerUserId,
            provider,
            exp,
            issuer,
            claims));
    }

    public async Task DeleteUserAsync(
        string providerUserId)
    {
        await Task.CompletedTask;
    }

    public async Task DisableUserAsync(string providerUserId, bool disabled)
    {
        await Task.CompletedTask;
    }

    public async Task<string> GenerateEmailVerificationLink(EmailAddress email)
    {
        return await Task.FromResult(string.Empty);
    }

    public Task<AuthenticationUser> GetUserByEmailAsync(EmailAddress email)
    {
        return Task.FromResult(GetAuthenticationUser());
    }

    public Task<AuthenticationUser> GetUserByProviderUserIdAsync(string providerUserId)
    {
        return Task.FromResult(GetAuthenticationUser());
    }

    public async Task<string> PasswordReset(EmailAddress email)
    {
        return await Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Like the other operations without a result, this completes immediately and changes nothing.
    /// </summary>
    public async Task Reverse()
    {
        await Task.CompletedTask;
    }

    public async Task UpdateUserAsync(string providerUserId, EmailAddress email, PersonalName name, bool? emailVerified = null)
    {
        await Task.CompletedTask;
    }

    public async Task UpdateUserPasswordAsync(string providerUserId, Password password)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Creates a new instance on each call from the fixed fields, listing exactly one ProviderInfo.
    /// </summary>
    private AuthenticationUser GetAuthenticationUser()
    {
        return new AuthenticationUser(
            _providerUserId,
            _email,
            _name,
            false,
            null,
            null,
            true,
            new List<ProviderInfo>
            {
                new ProviderInfo(
                _providerUserId,
                _name.Value,
                _email.Email,
                null,
                null,
                _providerId)
            });
    }
}
