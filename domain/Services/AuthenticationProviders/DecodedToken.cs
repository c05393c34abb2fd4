namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

public interface IDecodedToken
{
    string ProviderUserId { get; }

    Dictionary<string, object> Claims { get; }
}

public class DecodedToken : IDecodedToken
{
    public DecodedToken(string providerUserId, Enums.AuthenticationProviders provider, TimeSpan expiration, string signInProvider, Dictionary<string, object> claims)
    {
        ProviderUserId = providerUserId;
        Provider = provider;
        Expiration = expiration;
        SignInProvider = signInProvider;
        Claims = claims;
    }

    public string ProviderUserId { get; }

    public Enums.AuthenticationProviders Provider { get; }

    public TimeSpan Expiration { get; }

    public string SignInProvider { get; }

    public Dictionary<string, object> Claims { get; }
}
