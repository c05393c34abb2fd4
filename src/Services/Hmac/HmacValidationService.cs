/*
 * Checks a request body against an incoming hex HMAC-SHA256 signature. Both sides are compared as
 * lowercase hex in constant time, so letter case in the incoming value does not matter.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services.Hmac;

public class HmacValidationService
{
    public static bool IsHmacValid(HttpRequest request, byte[] hmacKey, string incomingHmacHash)
    {
        var hmacHash = BitConverter.ToString(ComputeHash(request.Body, hmacKey)).Replace("-", string.Empty).ToLower();

        // Rewinds so later readers see the whole body. The body must be seekable and at position 0
        // before the call.
        request.Body.Position = 0;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(hmacHash),
            Encoding.ASCII.GetBytes(incomingHmacHash.ToLower()));
    }

    private static byte[] ComputeHash(Stream body, byte[] key)
    {
        using (var hmac = new HMACSHA256(key))
        {
            return hmac.ComputeHash(body);
        }
    }
}
