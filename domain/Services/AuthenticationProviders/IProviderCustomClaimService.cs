namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

public interface IProviderCustomClaimService
{
    Task AddTenantUserClaim(string uid);

    Task AddCustomerClaim(string uid);

    Task DeleteCustomerClaim(string uid);

    Task AddAdminClaim(string uid);
}
