namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

public interface IBasicAuthUser
{
    string? Name { get; }
}

public interface IPreOrderAuthUser
{
    string Email { get; }

    string Pin { get; }

    bool IsHost { get; }
}
