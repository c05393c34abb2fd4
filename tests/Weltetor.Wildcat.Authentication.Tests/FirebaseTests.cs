using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FirebaseAdmin.Auth;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Options;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Authentication.Firebase;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;
using Xunit;

namespace Weltetor.Wildcat.Authentication.Tests;

/// <summary>
/// Runs against the Firebase Auth emulator that stubs/firebase-auth-emulator/run.sh starts.
/// </summary>
public class FirebaseTests : IClassFixture<WebApplicationFactory<Program>>
{
    private static readonly IOptions<AuthenticationOptions> Options = Microsoft.Extensions.Options.Options.Create(new AuthenticationOptions
    {
        // The emulator checks no signature, but the app still parses a service account with a PEM key.
        FirebaseCredentials = new AuthenticationOptions.FirebaseCredentialDetails
        {
            Type = "service_account",
            Project_id = "demo-wildcat",
            Private_key = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
            Client_email = "tests@demo-wildcat.iam.gserviceaccount.com"
        }
    });

    private readonly WebApplicationFactory<Program> _factory;
    private readonly FirebaseAuthenticationService _service = new(Serilog.Core.Logger.None, Options);
    private readonly FirebaseCustomClaimService _claimService;

    public FirebaseTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _claimService = new(Serilog.Core.Logger.None, Options, _service);
    }

    private static EmailAddress NewEmail() => new($"{Guid.NewGuid():N}@mail.example");

    private async Task<string> CreateUserAsync(EmailAddress email) =>
        (await _service.CreateUserAsync(new PersonalName("Test", "User"), email, new Password("password-1"))).ProviderUserId;

    private static async Task<HttpResponseMessage> SignInAsync(EmailAddress email, string password)
    {
        var host = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
        using var client = new HttpClient();
        return await client.PostAsJsonAsync($"http://{host}/identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=any",
            new { email = email.Email, password, returnSecureToken = true });
    }

    private static async Task<string> IdTokenAsync(EmailAddress email, string password = "password-1")
    {
        var answer = await (await SignInAsync(email, password)).Content.ReadFromJsonAsync<JsonElement>();
        return answer.GetProperty("idToken").GetString()!;
    }

    private static async Task<HashSet<string>> ClaimsOfAsync(string uid) =>
        (await FirebaseAuth.DefaultInstance.GetUserAsync(uid)).CustomClaims.Keys.ToHashSet();

    [Fact]
    public async Task UsersAreCreatedFoundAndChanged()
    {
        var email = NewEmail();
        var uid = await CreateUserAsync(email);

        var byEmail = await _service.GetUserByEmailAsync(email);
        Assert.Equal((uid, email, "Test User"), (byEmail!.ProviderUserId, byEmail.EmailAddress, byEmail.Name!.Value));
        Assert.Equal(email, (await _service.GetUserByProviderUserIdAsync(uid))!.EmailAddress);

        var newEmail = NewEmail();
        await _service.UpdateUserAsync(uid, newEmail, new PersonalName("Other", "Name"), true);
        var updated = await _service.GetUserByProviderUserIdAsync(uid);
        Assert.Equal((newEmail, "Other Name", true), (updated!.EmailAddress, updated.Name!.Value, updated.EmailVerified));
        await _service.UpdateUserAsync(uid, newEmail, new PersonalName("Third", "Name"));
        Assert.True((await _service.GetUserByProviderUserIdAsync(uid))!.EmailVerified);

        await _service.UpdateUserPasswordAsync(uid, new Password("password-2"));
        Assert.Equal(HttpStatusCode.OK, (await SignInAsync(newEmail, "password-2")).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await SignInAsync(newEmail, "password-1")).StatusCode);

        await _service.DisableUserAsync(uid, true);
        Assert.True((await _service.GetUserByProviderUserIdAsync(uid))!.Disabled);
    }

    [Fact]
    public async Task UnknownUsersAreNullOrNotFound()
    {
        Assert.Null(await _service.GetUserByEmailAsync(NewEmail()));
        Assert.Null(await _service.GetUserByProviderUserIdAsync("unknown-uid"));
        await Assert.ThrowsAsync<NotFoundException>(() => _service.UpdateUserAsync("unknown-uid", NewEmail(), new PersonalName("A", "B")));
        await Assert.ThrowsAsync<NotFoundException>(() => _service.DeleteUserAsync("unknown-uid"));
        await Assert.ThrowsAsync<NotFoundException<UserRecord>>(() => _claimService.AddTenantUserClaim("unknown-uid"));
    }

    [Fact]
    public async Task IdTokensDecodeAndLinksAndCustomTokensAreMade()
    {
        var email = NewEmail();
        var uid = await CreateUserAsync(email);
        await _claimService.AddCustomerClaim(uid);

        var token = await _service.DecodeTokenAsync(await IdTokenAsync(email), default);

        Assert.Equal((uid, "password"), (token!.ProviderUserId, token.SignInProvider));
        Assert.True(token.Claims.ContainsKey(Claims.Customer));
        Assert.Null(await _service.DecodeTokenAsync("not-a-token", default));
        Assert.NotEmpty(await _service.CreateCustomTokenAsync(uid));
        Assert.StartsWith("http", await _service.PasswordReset(email));
        Assert.StartsWith("http", await _service.GenerateEmailVerificationLink(email));
    }

    [Fact]
    public async Task ReverseDeletesTheUsersThisInstanceCreated()
    {
        var uids = new[] { await CreateUserAsync(NewEmail()), await CreateUserAsync(NewEmail()) };

        await _service.Reverse();

        foreach (var uid in uids)
        {
            Assert.Null(await _service.GetUserByProviderUserIdAsync(uid));
        }
    }

    [Fact]
    public async Task AddedClaimsKeepTheOnesTheUserHas()
    {
        var uid = await CreateUserAsync(NewEmail());

        await _claimService.AddCustomerClaim(uid);
        await _claimService.AddTenantUserClaim(uid);
        await _claimService.AddAdminClaim(uid);

        Assert.Equal(new HashSet<string> { Claims.Customer, Claims.TenantUser, Claims.Admin }, await ClaimsOfAsync(uid));
    }

    [Fact]
    public async Task DeleteCustomerClaimDeletesUsersWithNoOtherRole()
    {
        var tenantUser = await CreateUserAsync(NewEmail());
        await _claimService.AddTenantUserClaim(tenantUser);
        await _claimService.AddCustomerClaim(tenantUser);
        var customer = await CreateUserAsync(NewEmail());
        await _claimService.AddCustomerClaim(customer);

        await _claimService.DeleteCustomerClaim(tenantUser);
        await _claimService.DeleteCustomerClaim(customer);

        Assert.Equal(new HashSet<string> { Claims.TenantUser }, await ClaimsOfAsync(tenantUser));
        Assert.Null(await _service.GetUserByProviderUserIdAsync(customer));
        await Assert.ThrowsAsync<NotFoundException>(() => _claimService.DeleteCustomerClaim("unknown-uid"));
    }

    [Fact]
    public async Task TenantUserPolicyAdmitsTenantUsersAndAdmins()
    {
        async Task<HttpStatusCode> CallAsync(Func<string, Task>? addClaim)
        {
            var email = NewEmail();
            var uid = await CreateUserAsync(email);
            if (addClaim != null)
            {
                await addClaim(uid);
            }
            var request = new HttpRequestMessage(HttpMethod.Get, "/tenant-user");
            request.Headers.Add("Authorization", "Bearer " + await IdTokenAsync(email));
            return (await _factory.CreateClient().SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await CallAsync(_claimService.AddTenantUserClaim));
        Assert.Equal(HttpStatusCode.OK, await CallAsync(_claimService.AddAdminClaim));
        Assert.Equal(HttpStatusCode.Unauthorized, await CallAsync(_claimService.AddCustomerClaim));
    }
}
