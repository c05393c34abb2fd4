/*
 * Custom claim keys the claim service reads and writes on Firebase users.
 */
namespace Weltetor.Wildcat.Authentication.Constants;

public class Claims
{
    public const string Admin = "superadmin";
    public const string TenantUser = "admin";
    public const string Customer = "appuser";
}
