/*
 * Grants and removes role claims on Firebase users by reading a user's current custom claims and
 * writing back a rebuilt dictionary through SetCustomUserClaimsAsync, which replaces the user's
 * whole claim set. Each method starts the new dictionary with the claim it adds, or with nothing
 * when removing, and copies the other role keys from Claims through the three private Check
 * helpers, so other custom keys on the user are dropped and kept roles are rewritten as true.
 * Removing the customer claim from a user with no other role deletes the user through the injected
 * authentication provider service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Domain.Abstractions.Constants;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Microsoft.Extensions.Options;
using FirebaseAdmin;
using FirebaseAdmin.Auth;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Serilog;
using AuthErrorCode = FirebaseAdmin.Auth.AuthErrorCode;

namespace Weltetor.Wildcat.Authentication.Firebase;

public class FirebaseCustomClaimService: IProviderCustomClaimService
{
    private readonly ILogger _log;
    private readonly IAuthenticationProviderService _authenticationProviderService;
    public FirebaseCustomClaimService(ILogger log, IOptions<AuthenticationOptions> authenticationOptions, IAuthenticationProviderService authenticationProviderService)
    {
        // Uses the same lock object as FirebaseAuthenticationService, so whichever service is
        // constructed first creates the default app and the other finds it.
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
        _log = log;
        // Used only by DeleteCustomerClaim, to delete a user left with no role claim.
        _authenticationProviderService = authenticationProviderService;
    }

    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found in firebase.</exception>
    public async Task AddTenantUserClaim(string uid)
    {
        try
        {
            // The current claims must be read first because the write below replaces them rather
            // than merging.
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserAsync(uid);

            // If the user already has the claim nothing is written, so repeated calls change
            // nothing; e.g. a user holding {"appuser": true, "x": 1} gets {"admin": true,
            // "appuser": true} and loses "x".
            if (!result.CustomClaims.ContainsKey(Claims.TenantUser))
            {
                _log.Debug("Adding {Claim} claim to user with uid: {FirebaseUid}.",Claims.TenantUser, uid);
                Dictionary<string, object> claims = new Dictionary<string, object>
                {
                    { Claims.TenantUser, true }
                };
                // Each Check helper uses Dictionary.Add, so a caller must never pair it with the
                // helper for its own claim key, or Add throws ArgumentException on the duplicate.
                CheckAppUser(result, claims);
                CheckSuperAdmin(result, claims);

                _log.Debug("Added {Claim} claim to user with uid: {FirebaseUid}.",Claims.TenantUser, uid);
                await FirebaseAuth.DefaultInstance.SetCustomUserClaimsAsync( uid, claims);
            }
        }
        catch (FirebaseAuthException ex)
        {
            // Only FirebaseAuthException is caught; both error codes are logged before a missing
            // user becomes a NotFoundException and anything else is rethrown.
            _log.Error(ex, "Failed to add {Claim} claim to user with uid {FirebaseUid}. AuthErrorCode: {AuthErrorCode}. ErrorCode: {ErrorCode}", Claims.TenantUser, uid, ex.AuthErrorCode, ex.ErrorCode);
            if (ex.AuthErrorCode == AuthErrorCode.UserNotFound)
                throw new NotFoundException<UserRecord>();
            throw;
        }
    }
    
    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found in firebase.</exception>
    public async Task AddCustomerClaim(string uid)
    {
        try
        {
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserAsync(uid);

            // Mirrors AddTenantUserClaim for the "appuser" key, keeping "admin" and "superadmin"
            // when present.
            if (!result.CustomClaims.ContainsKey(Claims.Customer))
            {
                _log.Debug("Adding {Claim} claim to user with uid: {FirebaseUid}.",Claims.Customer, uid);
                Dictionary<string, object> claims = new Dictionary<string, object>
                {
                    { Claims.Customer, true }
                };
                CheckAdmin(result, claims);
                CheckSuperAdmin(result, claims);
                
                _log.Debug("Added {Claim} claim to user with uid {FirebaseUid}.", Claims.Customer, uid);
                await FirebaseAuth.DefaultInstance.SetCustomUserClaimsAsync( uid, claims);
            }
        }
        catch (FirebaseAuthException ex)
        {
            _log.Error(ex, "Failed to add {Claim} claim to user with uid {FirebaseUid}. AuthErrorCode: {AuthErrorCode}. ErrorCode: {ErrorCode}", Claims.Customer, uid, ex.AuthErrorCode, ex.ErrorCode);
            if (ex.AuthErrorCode == AuthErrorCode.UserNotFound)
                throw new NotFoundException<UserRecord>();
            throw;
        }
        
    }
    
    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found in firebase.</exception>
    public async Task DeleteCustomerClaim(string uid)
    {
        try
        {
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserAsync(uid);

            // A user without the customer claim is left as is: nothing is written and nothing is
            // deleted.
            if (!result.CustomClaims.ContainsKey(Claims.Customer))
                return;
            else
            {
                // Collects only the other role keys the user still holds, leaving "appuser" out so
                // writing this set removes it.
                Dictionary<string, object> existingClaims = new Dictionary<string, object>();
                CheckAdmin(result, existingClaims);
                CheckSuperAdmin(result, existingClaims);
                
                // Example: a user with "appuser" and "admin" is rewritten as {"admin": true}; a
                // user holding only "appuser" has no other role and is deleted outright instead.
                if (existingClaims.Any())
                {
                    _log.Debug($"Removed {Claims.Customer} claim to user with uid {uid}.");
                    await FirebaseAuth.DefaultInstance.SetCustomUserClaimsAsync( uid, existingClaims);
                    return;
                }
                else
                {
                    await _authenticationProviderService.DeleteUserAsync(uid);
                }
                
            }
            
        }
        catch (FirebaseAuthException ex)
        {
            _log.Error(ex, "Failed to delete {Claim} claim to user with uid {FirebaseUid}. AuthErrorCode: {AuthErrorCode}. ErrorCode: {ErrorCode}", Claims.Customer, uid, ex.AuthErrorCode, ex.ErrorCode);
            // Unlike the add methods, the not-found case here carries an explicit message.
            if (ex.AuthErrorCode == AuthErrorCode.UserNotFound)
                throw new NotFoundException("User not found in firebase.");
            throw;
        }
    }
    /// <inheritdoc />
    /// <exception cref="NotFoundException">The user was not found in firebase.</exception>
    public async Task AddAdminClaim(string uid)
    {
        try
        {
            UserRecord result = await FirebaseAuth.DefaultInstance.GetUserAsync(uid);

            // Adds the "superadmin" key while keeping "appuser" and "admin" when present.
            if (!result.CustomClaims.ContainsKey(Claims.Admin))
            {
                _log.Debug("Adding {Claim} claim to user with uid: {FirebaseUid}.",Claims.Admin, uid);
                Dictionary<string, object> claims = new Dictionary<string, object>
                {
                    { Claims.Admin, true }
                };
                CheckAppUser(result, claims);
                CheckAdmin(result, claims);
                
                _log.Debug("Added {Claim} claim to user with uid {FirebaseUid}.", Claims.Admin, uid);
                await FirebaseAuth.DefaultInstance.SetCustomUserClaimsAsync( uid, claims);
            }
        }
        catch (FirebaseAuthException ex)
        {
            _log.Error(ex, "Failed to add {Claim} claim to user with uid {FirebaseUid}. AuthErrorCode: {AuthErrorCode}. ErrorCode: {ErrorCode}", Claims.Admin, uid, ex.AuthErrorCode, ex.ErrorCode);
            if (ex.AuthErrorCode == AuthErrorCode.UserNotFound)
                throw new NotFoundException<UserRecord>();
            throw;
        }
        
    }

    /// <summary>
    /// Copies the "appuser" key as true when the user has it, whatever its stored value.
    /// </summary>
    private static void CheckAppUser(UserRecord userRecord, Dictionary<string, object> claims)
    {
        if(userRecord.CustomClaims.ContainsKey(Claims.Customer))
            claims.Add(Claims.Customer, true);
    }
    
    /// <summary>
    /// Copies the "admin" key as true when present.
    /// </summary>
    private static void CheckAdmin(UserRecord userRecord, Dictionary<string, object> claims)
    {
        if(userRecord.CustomClaims.ContainsKey(Claims.TenantUser))
            claims.Add(Claims.TenantUser, true);
    }

    /// <summary>
    /// Copies the "superadmin" key as true when present.
    /// </summary>
    private static void CheckSuperAdmin(UserRecord userRecord, Dictionary<string, object> claims)
    {
        if(userRecord.CustomClaims.ContainsKey(Claims.Admin))
            claims.Add(Claims.Admin, true);
    }
}
