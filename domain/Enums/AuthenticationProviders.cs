namespace Weltetor.Wildcat.Domain.Abstractions.Enums;

public enum AuthenticationProviders
{
    None,
    Firebase
}
