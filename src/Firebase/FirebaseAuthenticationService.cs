/*
 * Wraps the Firebase Admin SDK's default auth instance to manage users, verify ID tokens, mint
 * custom tokens and generate action links, mapping SDK user records into domain AuthenticationUser
 * values. The constructor creates the process-wide default Firebase app once, guarded by a lock
 * shared with the custom claim service. Users made by CreateUserAsync are kept in a per-instance
 * list that DeleteUserAsync prunes and Reverse drains, so one instance can undo its own creations.
 * SDK user-not-found errors become null for lookups and NotFoundException for updates and deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Domain.Abstractions.Constants;
using Weltetor.Wildcat.Domain.Abstractions.Enums;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;
using FirebaseAdmin;
using FirebaseAdmin.Auth;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Weltetor.Wildcat.Authentication.Firebase;

public class FirebaseAuthenticationService:IAuthenticationProviderService
{
    private readonly ILogger _logger;
    public FirebaseAuthenticationService( ILogger logger, IOptions<AuthenticationOptions> authenticationOptions)
    {
        // Double-checked: the outer test skips the lock once the app exists, and the inner test
        // stops a constructor that waited on the lock from calling FirebaseApp.Create again, which
        // the SDK rejects for the default app.
        if(FirebaseAuth.DefaultInstance==null)
            lock (SharedLockObjects.FirebaseCreateAppLock)
            {
                if (FirebaseAuth.DefaultInstance == null)
                    FirebaseApp.Create(new AppOptions()
                    {
                        Credential = GoogleCredential.FromJson(
                            JsonConvert.SerializeObject(authenticationOptions.Value.FirebaseCredentials))
                    });
                    
            }

        _logger = logger;
        _createdUserRecords = new List<UserRecord>();
    }

    public AuthenticationProviders Provider => AuthenticationProviders.Firebase;

    public async Task<AuthenticationUser> CreateUserAsync(PersonalName name, EmailAddress email, Password password,
        bool? emailVerified=default)
    {
        // A null emailVerified is sent as false, so new accounts start unverified unless the
        // caller says otherwise.
        UserRecordArgs userRecord = new UserRecordArgs
        {
            Email = email.Email,
            DisplayName = name.ToString(),
            Password = password.Value,
            EmailVerified = emailVerified ?? false
        };

            try
            {
                UserRecord result = await FirebaseAuth.DefaultInstance.CreateUserAsync(userRecord);
                // Recorded only after the SDK call succeeds, so Reverse never tries to delete an
                // account that was not created.
                _createdUserRecords.Add(result);
                return UserRecordToAuthenticationUser(result);
            }
            catch (Exception ex)
            {
                // Only an InvalidArgument error whose message contains INVALID_EMAIL, compared
                // case-insensitively, becomes a BadRequestException with the fixed error code;
                // every other failure is rethrown with throw;, keeping its stack trace.
                if (ex is FirebaseAuthException authException && authException.ErrorCode == FirebaseAdmin.ErrorCode.InvalidArgument &&
                    authException.Message.Contains("INVALID_EMAIL", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new BadRequestException(ErrorCodes.FirebaseUserInvalidEmail, authException.Message, authException);
                }

                throw;
            }
    }

    /// <inheritdoc />
    public async Task<AuthenticationUser?> GetUserByEmailAsync(EmailAddress email)
    {
        
        try
        {
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserByEmailAsync(email.Email);
            return UserRecordToAuthenticationUser(result);
        }
        catch (Exception ex)
        {
            // A missing user is an expected result and yields null; any other SDK or network
            // failure propagates.
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound })
                return null;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<AuthenticationUser?> GetUserByProviderUserIdAsync(string providerUserId)
    {
        try
        {
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserAsync(providerUserId);
            return UserRecordToAuthenticationUser(result);
        }
        catch (Exception ex)
        {
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound })
                return null;
            throw;
        }
    }

    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found when trying to update.</exception>
    public async Task UpdateUserAsync(string providerUserId, EmailAddress email, PersonalName name,
        bool? emailVerified = default)
    {
        // EmailVerified is sent only when given, so omitting emailVerified keeps the account's
        // current state.
        UserRecordArgs userRecord = new UserRecordArgs
        {
            Uid = providerUserId,
            Email = email.Email,
            DisplayName = name.ToString()
        };
        if (emailVerified.HasValue)
        {
            userRecord.EmailVerified = emailVerified.Value;
        }

        try
        {
            await FirebaseAuth.DefaultInstance.UpdateUserAsync(userRecord);
        }
        catch (Exception ex)
        {
            // Turns the SDK's not-found error into the domain NotFoundException, keeping the SDK
            // message; the same mapping is repeated in the password, delete and disable methods.
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound} authException)
            {
                throw new NotFoundException(authException.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found when trying to update.</exception>
    public async Task UpdateUserPasswordAsync(string providerUserId, Password password)
    {
        // Only Uid and Password are set, so the update changes the password and leaves email, name
        // and verification untouched.
        UserRecordArgs userRecord = new UserRecordArgs
        {
            Uid = providerUserId,
            Password = password.Value
        };
        try
        {
            await FirebaseAuth.DefaultInstance.UpdateUserAsync(userRecord);
        }
        catch (Exception ex)
        {
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound} authException)
            {
                throw new NotFoundException(authException.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found when trying to update.</exception>
    public async Task DeleteUserAsync(string providerUserId)
    {
        try
        {
            await FirebaseAuth.DefaultInstance.DeleteUserAsync(providerUserId);
            // The list is pruned only after the remote delete succeeds, so a failed delete leaves
            // the record tracked; a uid this instance never created matches nothing here.
            UserRecord? userRecord = _createdUserRecords.FirstOrDefault(i => i.Uid == providerUserId);
            if (userRecord != null) _createdUserRecords.Remove(userRecord);
        }
        catch (Exception ex)
        {
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound} authException)
            {
                throw new NotFoundException(authException.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found when trying to update.</exception>
    public async Task DisableUserAsync(string providerUserId, bool disabled)
    {
        // Sets only the disabled flag; passing false re-enables a previously disabled account.
        UserRecordArgs userRecord = new UserRecordArgs
        {
            Uid = providerUserId,
            Disabled = disabled
        };
        try
        {
            await FirebaseAuth.DefaultInstance.UpdateUserAsync(userRecord);
        }
        catch (Exception ex)
        {
            if (ex is FirebaseAuthException { AuthErrorCode: AuthErrorCode.UserNotFound} authException)
            {
                throw new NotFoundException(authException.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">The <paramref name="token"/> parameter cannot be null or empty.</exception>
    public async Task<DecodedToken?> DecodeTokenAsync(string token, CancellationToken cancellationToken)
    {
        // Only null is rejected here; an empty string is passed on to the SDK.
        if(token == null)
            throw new ArgumentNullException(nameof(token));
        
        try
        {
            // The SDK checks the token's signature and standard claims; an invalid or expired
            // token raises FirebaseAuthException, which the catch below turns into null.
            FirebaseToken decoded = await FirebaseAuth.DefaultInstance.VerifyIdTokenAsync(token, cancellationToken);

            _logger.Verbose("Token successfully decoded: {@FirebaseToken}",
                new
                {
                    uid = decoded.Uid,
                    issuer = decoded.Issuer,
                    expirationSeconds = decoded.ExpirationTimeSeconds,
                    issuedAtSeconds = decoded.IssuedAtTimeSeconds
                });

            // Copies the claims into a new dictionary owned by the returned DecodedToken;
            // GetSignInProvider reads the same copy.
            Dictionary<string, object> claims = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> item in decoded.Claims)
                claims.Add(item.Key, item.Value);

            // ExpirationTimeSeconds counts seconds since the Unix epoch, so the TimeSpan is
            // measured from the epoch rather than from now; for example 86400 becomes one day.
            return new DecodedToken(decoded.Uid, AuthenticationProviders.Firebase,
                TimeSpan.FromSeconds(decoded.ExpirationTimeSeconds), GetSignInProvider(claims),
                claims);
        }
        catch (FirebaseAuthException ex)
        {
            // Any verification failure from the SDK is treated as an unauthenticated token: logged
            // at Verbose level only, with null returned instead of an exception.
            _logger.Verbose(ex, "Firebase authorization exception");
            return null;
        }
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">The <paramref name="uuid"/> parameter cannot be null or empty.</exception>
    public async Task<string> CreateCustomTokenAsync(string uuid)
    {
        if(uuid == null)
            throw new ArgumentNullException(nameof(uuid));
        
        try
        {
            return await FirebaseAuth.DefaultInstance.CreateCustomTokenAsync(uuid);
        }
        catch (Exception ex)
        {
            // Auth errors are logged at Verbose and argument errors at Error; every exception,
            // logged or not, is then rethrown.
            if (ex is FirebaseAuthException)
                _logger.Verbose(ex, "Firebase authorization exception");
            if (ex is ArgumentException)
                _logger.Error(ex, "Firebase argument exception");
            throw ex;
        }
    }

    /// <inheritdoc />
    public async Task Reverse()
    {
        // ToList takes a snapshot because DeleteUserAsync removes entries from _createdUserRecords
        // during the loop, and changing a List while enumerating it throws
        // InvalidOperationException. A failing delete stops the loop, leaving that user and later
        // ones tracked.
        foreach (UserRecord userRecord in _createdUserRecords.ToList())
        {
            _logger.Debug("Reversing creation of firebase user {Uid} {Email}", userRecord.Uid, userRecord.Email);
            await DeleteUserAsync(userRecord.Uid);
        }
    }

    /// <inheritdoc />
    public async Task<string> PasswordReset(EmailAddress email)
    {
    
            // No error mapping here, so any SDK exception reaches the caller unchanged.
            return await FirebaseAuth.DefaultInstance.GeneratePasswordResetLinkAsync(email.Email);
    }

    /// <inheritdoc />
    /// <exception cref="BadRequestException">User not found in Firebase.</exception>
    public async Task<string> GenerateEmailVerificationLink(EmailAddress email)
    {
        try
        {
            return await FirebaseAuth.DefaultInstance.GenerateEmailVerificationLinkAsync(email.Email);
        }
        catch (FirebaseAuthException ex) when ( ex.ErrorCode == FirebaseAdmin.ErrorCode.InvalidArgument)
        {
            // Only InvalidArgument errors become BadRequestException, carrying the SDK message;
            // other auth errors and failures propagate unchanged.
            _logger.Warning(ex.Message);
            throw new BadRequestException( ex.Message);
        }
    }

    private AuthenticationUser UserRecordToAuthenticationUser(UserRecord userRecord)
    {
        List<ProviderInfo> providerInfos = new List<ProviderInfo>();

        foreach (IUserInfo info in userRecord.ProviderData)
        {
            providerInfos.Add(new ProviderInfo(info.Uid, info.DisplayName, info.Email, info.PhoneNumber, info.PhotoUrl,
                info.ProviderId));
        }

        // A null, empty or whitespace-only display name becomes a null Name; the timestamps come
        // from the record's metadata.
        return new AuthenticationUser(userRecord.Uid
            , new EmailAddress(userRecord.Email),
            userRecord.DisplayName is not null && !userRecord.DisplayName.IsNullEmptyOrWhiteSpace()
                ? new Name(userRecord.DisplayName)
                : null,
            userRecord.Disabled,
            userRecord.UserMetaData.CreationTimestamp,
         
            userRecord.UserMetaData.LastSignInTimestamp,
            userRecord.EmailVerified,
            providerInfos);
    }
    /// <summary>
    /// Reads claims["firebase"]["sign_in_provider"], e.g. {"firebase": {"sign_in_provider":
    /// "password"}} gives "password". A missing firebase claim, or one that is not a JObject, gives
    /// an empty string; a JObject without sign_in_provider gives null.
    /// </summary>
    private string GetSignInProvider(Dictionary<string, object> claims)
    {
        if (!claims.ContainsKey("firebase"))
            return string.Empty;

        claims.TryGetValue("firebase", out object? firebase);
        if (firebase is not JObject firebaseClaim)
        {
            return string.Empty;
        }

        return firebaseClaim.GetValue("sign_in_provider")?.ToString()!;

    }

    /// <summary>
    /// Users created by this instance and not yet deleted: filled by CreateUserAsync, pruned by
    /// DeleteUserAsync and drained by Reverse.
    /// </summary>
    private readonly List<UserRecord> _createdUserRecords;
}
