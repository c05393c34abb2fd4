using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Weltetor.Wildcat.Authentication.Tests;

/// <summary>
/// Each scheme, policy and the middleware, as the example web app registers them.
/// </summary>
public class ExampleTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;

    public ExampleTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string header, string value, string? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.TryAddWithoutValidation(header, value);
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        return _client.SendAsync(request);
    }

    private async Task<(HttpStatusCode Status, string Body)> GetAsync(string path, string header, string value)
    {
        var response = await SendAsync(HttpMethod.Get, path, header, value);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static string Basic(string userAndPassword) => "Basic " + BasicAuthTests.Encode(userAndPassword);

    [Fact]
    public async Task ApiTokenSchemeAdmitsOnlyKnownEnabledTokens()
    {
        Assert.Equal((HttpStatusCode.OK, "Integration"), (await GetAsync("/api-token", "Access-Token", "d93339ed-3bb4-4445-b8dc-770635c727a0")));
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/api-token", "Access-Token", "3232f8b5-6d22-4f56-9d8a-40bbb8f9df01")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/api-token", "Access-Token", Guid.NewGuid().ToString())).Status);
    }

    [Fact]
    public async Task BasicSchemeAdmitsRightCredentialsAndChallengesOthers()
    {
        Assert.Equal((HttpStatusCode.OK, "default"), (await GetAsync("/basic", "Authorization", Basic("default:default-password"))));
        var refused = await SendAsync(HttpMethod.Get, "/basic", "Authorization", Basic("default:wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.StartsWith("Basic realm=\"wildcat\"", refused.Headers.WwwAuthenticate.ToString());
    }

    [Fact]
    public async Task DeliverectSchemeChecksTheBodysHmac()
    {
        const string body = "{\"orderId\":\"1\"}";
        var hash = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("deliverect-hmac-key"), Encoding.UTF8.GetBytes(body)));
        const string header = "X-Server-Authorization-Hmac-Sha256";

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/deliverect", header, hash, body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Post, "/deliverect", header, hash, "{}")).StatusCode);
    }

    [Fact]
    public async Task PenguinLockersSchemeComparesTheToken()
    {
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("/penguin-lockers", "Authorization", "Token penguin-lockers-token")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/penguin-lockers", "Authorization", "Token another")).Status);
    }

    [Fact]
    public async Task PreOrderSchemeGivesTheTokensClaimsUntilItExpires()
    {
        var token = ValidationServiceTests.MakePreOrderToken("pre-order-secret", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
        var expired = ValidationServiceTests.MakePreOrderToken("pre-order-secret", DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds());
        const string header = "PreOrder-Authorization-Hmac-Sha256";

        Assert.Equal((HttpStatusCode.OK, "{\"name\":\"PreOrderToken\",\"email\":\"guest@mail.example\",\"pin\":\"1234\",\"host\":\"True\"}"),
            (await GetAsync("/pre-order", header, token)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/pre-order", header, expired)).Status);
    }

    [Fact]
    public async Task UserRequirementPolicyAdmitsOnlyTheNamedUser()
    {
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("/default-user", "Authorization", Basic("default:default-password"))).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/default-user", "Authorization", Basic("reporting:reporting-password"))).Status);
    }

    [Fact]
    public async Task BasicAuthMiddlewareAdmitsTheDefaultUserAndHealthChecks()
    {
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("/internal/hc", "X-None", "1")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/internal/orders", "Authorization", Basic("reporting:reporting-password"))).Status);
        Assert.Equal((HttpStatusCode.OK, "internal /orders"), (await GetAsync("/internal/orders", "Authorization", Basic("default:default-password"))));
    }
}
