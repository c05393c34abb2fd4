/*
 * Tests three request validators: a pre-order token made of base64url JSON joined by a dot to its
 * HMAC-SHA256, an HMAC check of a request body against a hex hash, and a Wolt JWT check against a
 * shared secret. The pre-order tests build tokens through one helper, so expiry, secret and shape
 * can each be varied alone. The HMAC test reuses one request for repeated checks, and the Wolt
 * test signs tokens locally with HS256.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Weltetor.Wildcat.Authentication.Services;
using Weltetor.Wildcat.Authentication.Services.Hmac;
using Weltetor.Wildcat.Authentication.Services.PreOrder;
using Weltetor.Wildcat.Authentication.Services.Wolt;
using Xunit;

namespace Weltetor.Wildcat.Authentication.Tests;

public class ValidationServiceTests
{
    private const string PreOrderSecret = "pre-order-secret";

    /// <summary>
    /// base64url(JSON) + "." + base64url(HMAC-SHA256 of the JSON keyed with the secret).
    /// </summary>
    public static string MakePreOrderToken(string secret, long exp)
    {
        // The claims are fixed literals that the tests compare against; exp is written as a bare
        // JSON number of Unix seconds.
        var json = $"{{\"email\":\"guest@mail.example\",\"pin\":\"1234\",\"host\":true,\"exp\":{exp}}}";
        // The hash covers the raw JSON text, not its base64url form, keyed with the UTF-8 bytes of
        // the secret.
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(json));
        return Base64UrlEncoder.Encode(json) + "." + Base64UrlEncoder.Encode(hash);
    }

    [Fact]
    public void PreOrderTokenIsValidUntilExpiryAndGivesItsClaims()
    {
        var token = MakePreOrderToken(PreOrderSecret, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

        Assert.True(PreOrderValidationService.IsTokenValid(PreOrderSecret, token));
        var claims = PreOrderValidationService.GetClaims(token);
        Assert.Equal("guest@mail.example", claims["email"]);
        Assert.Equal("1234", claims["pin"]);
        // The host claim is expected back as a boolean true, not the string "true".
        Assert.Equal(true, claims["host"]);
        var user = PreOrderAuthUser.GetUserFromToken(token);
        Assert.Equal(("guest@mail.example", "1234", true), (user.Email, user.Pin, user.IsHost));
    }

    [Fact]
    public void PreOrderTokenIsRejectedWhenExpiredForeignOrMisshapen()
    {
        var valid = MakePreOrderToken(PreOrderSecret, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

        // This token expired one minute ago, so the signature matches but the expiry fails.
        Assert.False(PreOrderValidationService.IsTokenValid(PreOrderSecret, MakePreOrderToken(PreOrderSecret, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds())));
        Assert.False(PreOrderValidationService.IsTokenValid(PreOrderSecret, MakePreOrderToken("another-secret", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds())));
        // Removing the dot leaves a single part, and appending ".x" gives three, so both fail the
        // two-part shape.
        Assert.False(PreOrderValidationService.IsTokenValid(PreOrderSecret, valid.Replace(".", string.Empty)));
        Assert.False(PreOrderValidationService.IsTokenValid(PreOrderSecret, valid + ".x"));
    }

    [Fact]
    public void HmacMatchesTheBodyHashInEitherCaseAndRewindsTheBody()
    {
        var key = Encoding.UTF8.GetBytes("hmac-key");
        var body = Encoding.UTF8.GetBytes("{\"order\":1}");
        var hash = Convert.ToHexString(HMACSHA256.HashData(key, body));
        var context = new DefaultHttpContext();
        context.Request.Body = new MemoryStream(body);

        Assert.True(HmacValidationService.IsHmacValid(context.Request, key, hash.ToUpperInvariant()));
        // The body must be back at position 0 so that the next call can hash the same bytes again.
        Assert.Equal(0, context.Request.Body.Position);
        Assert.True(HmacValidationService.IsHmacValid(context.Request, key, hash.ToLowerInvariant()));
        // Sixty-four zeros have the length of a SHA-256 hex digest (32 bytes) but do not match it.
        Assert.False(HmacValidationService.IsHmacValid(context.Request, key, new string('0', 64)));
    }

    [Fact]
    public async Task WoltTokenMustBeSignedWithTheSecret()
    {
        // Fifty ASCII characters give a 50-byte signing key.
        var secret = new string('w', 50);
        static string Sign(string key) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            issuer: "wolt",
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)));

        Assert.True(await WoltWebhookValidationService.ValidateRequestAsync(secret, Sign(secret), default));
        Assert.False(await WoltWebhookValidationService.ValidateRequestAsync(secret, Sign(new string('x', 50)), default));
        // A 49-character secret is expected to throw rather than return false.
        await Assert.ThrowsAsync<ArgumentException>(() => WoltWebhookValidationService.ValidateRequestAsync(new string('w', 49), Sign(secret), default));
    }
}
