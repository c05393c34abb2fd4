/*
 * Implements the custom claim service with no effect: each of the four claim operations ignores
 * its uid and returns a task that is already complete, so no claim is ever added or removed.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

namespace Weltetor.Wildcat.Authentication.Firebase;

public class MockedFirebaseCustomClaimService : IProviderCustomClaimService
{
    public async Task AddAdminClaim(string uid)
    {
        await Task.CompletedTask;
    }

    public async Task AddCustomerClaim(string uid)
    {
        await Task.CompletedTask;
    }

    public async Task AddTenantUserClaim(string uid)
    {
        await Task.CompletedTask;
    }

    public async Task DeleteCustomerClaim(string uid)
    {
        await Task.CompletedTask;
    }
}
