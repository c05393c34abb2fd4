/*
 * Checks that a JWT was signed with the shared secret, using the secret's UTF-8 bytes as a
 * symmetric signing key. Audience, issuer and lifetime are not checked, so only the signature
 * decides the result.
 */
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services.Wolt;

public class WoltWebhookValidationService
{
    public static async Task<bool> ValidateRequestAsync(string secretKey, string tokenPayload, CancellationToken cancellationToken)
    {
        // A secret under 50 characters throws instead of returning false.
        if (string.IsNullOrEmpty(secretKey) || secretKey.Length < 50)
        {
            throw new ArgumentException("secretKey length should be minimum 50 characters");
        }

        var authHandler = new JwtSecurityTokenHandler();

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));

        var validationParameters = new TokenValidationParameters()
        {
            ValidateAudience = false,
            ValidateIssuer = false,
            ValidateLifetime = false,
            IssuerSigningKey = new SymmetricSecurityKey(hmac.Key),
            ValidateIssuerSigningKey = true,
            ClockSkew = TimeSpan.Zero
        };

        var result = await authHandler.ValidateTokenAsync(tokenPayload, validationParameters);
        // A bad token yields false here instead of an exception.
        return result.IsValid;
    }
}
