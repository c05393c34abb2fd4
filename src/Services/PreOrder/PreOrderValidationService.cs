/*
 * Validates and reads pre-order tokens of the form base64url payload, a dot, then a base64url
 * HMAC-SHA256 signature. IsTokenValid checks shape, expiry and signature. The other two public
 * methods only decode the payload and check nothing, so callers must validate first, as the
 * handler does.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Weltetor.Wildcat.Authentication.AuthenticationHandler.PreOrder;
using Weltetor.Wildcat.Authentication.Models;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.Authentication.Services.PreOrder
{
    public class PreOrderValidationService
    {
        public static bool IsTokenValid(string preOrderSecret, string preOrderToken)
        {
            if (string.IsNullOrEmpty(preOrderToken))
            {
                return false;
            }
            
            var parts = preOrderToken.Split('.');

            // A token with no dot or with several, such as "a.b.c", is rejected.
            if (parts.Length != 2)
            {
                return false;
            }

            var payload = Base64UrlEncoder.Decode(parts[0]);
            var signature = parts[1];
            // The signature is checked against the decoded JSON text, so the issuer must sign
            // those exact bytes, not the encoded part.
            var data = JsonConvert.DeserializeObject<PreOrderTokenPayload>(payload);
            
            // A missing exp deserializes as 0 and is rejected; otherwise expiry is compared to the
            // second against the current UTC time.
            if (data.Exp <= 0 || DateTimeOffset.FromUnixTimeSeconds(data.Exp).UtcDateTime < DateTime.UtcNow)
            {
                return false;
            }
            
            var hash = ComputeHash(payload, preOrderSecret);
            // The 32-byte hash encodes to 43 unpadded base64url characters, which the signature
            // must match exactly.
            var encodedHash = Base64UrlEncoder.Encode(hash);
                   
            // FixedTimeEquals returns false on a length mismatch and otherwise compares without
            // exiting early.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(encodedHash));
        }

        public static PreOrderTokenPayload GetPreOrderTokenPayload(string preOrderToken)
        {
            var parts = preOrderToken.Split('.');
            var payload = Base64UrlEncoder.Decode(parts[0]);
            return JsonConvert.DeserializeObject<PreOrderTokenPayload>(payload);
        }

        public static Dictionary<string, object> GetClaims(string preOrderToken)
        {
            var parts = preOrderToken.Split('.');
            var payload = Base64UrlEncoder.Decode(parts[0]);
            var data = JsonConvert.DeserializeObject<PreOrderTokenPayload>(payload);
            return new Dictionary<string, object>() {
                {PreOrderClaimTypes.Email, data.Email},
                {PreOrderClaimTypes.Pin, data.Pin},
                {PreOrderClaimTypes.Host, data.Host}
            };
        }

        private static byte[] ComputeHash(string payload, string key)
        {
            var encoding = new UTF8Encoding();
            var keyBytes = encoding.GetBytes(key);
            var messageBytes = encoding.GetBytes(payload);
            using (var cryptographer = new HMACSHA256(keyBytes))
            {
                return cryptographer.ComputeHash(messageBytes);
            }
        }
    }
}
