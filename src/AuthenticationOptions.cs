/*
 * Holds the authentication settings bound through IOptions, with one nested section per credential
 * kind. A section is null when it is absent. AppSettingsBasicAuthenticationService reads
 * BasicCredentials and throws ArgumentNullException when that section or its Users list is null.
 */
using Weltetor.Wildcat.Authentication.Services;

namespace Weltetor.Wildcat.Authentication;

public class AuthenticationOptions
{
    public FirebaseCredentialDetails? FirebaseCredentials { get; set; }

    public BasicAuthenticationOptions? BasicCredentials { get; set; }

    public DeliverectAuthenticationOptions? DeliverectCredentials { get; set; }

    public PreOrderAuthenticationOptions? PreOrderCredentials { get; set; }

    public PenguinLockersAuthenticationOptions? PenguinLockersCredentials { get; set; }

    public class FirebaseCredentialDetails
    {
        public string? Type { get; set; }

        public string? Project_id { get; set; }

        public string? Private_key_id { get; set; }

        public string? Private_key { get; set; }

        public string? Client_email { get; set; }

        public string? Client_id { get; set; }

        public string? Auth_uri { get; set; }

        public string? Token_uri { get; set; }

        public string? Auth_provider_x509_cert_url { get; set; }

        public string? Client_x509_cert_url { get; set; }
    }

    public class BasicAuthenticationOptions
    {
        /// <summary>
        /// AppSettingsBasicAuthenticationService logs entries that fail BasicAuthUser.IsValidUser
        /// as warnings and drops them, so one bad entry does not stop construction.
        /// </summary>
        public List<BasicAuthUser>? Users { get; set; }
    }

    public class DeliverectAuthenticationOptions
    {
        public string? HmacKey { get; set; }
    }

    public class PreOrderAuthenticationOptions
    {
        public string? SecretKey { get; set; }
    }

    public class PenguinLockersAuthenticationOptions
    {
        public string? BearerToken { get; set; }
    }
}
