namespace Weltetor.Wildcat.Domain.Abstractions.ValueObjects;

public record EmailAddress(string Email);

public record Name(string Value);

public record Password(string Value);

public record PersonalName(string FirstName, string LastName)
{
    /// <summary>
    /// The display name: first and last name.
    /// </summary>
    public override string ToString()
    {
        return $"{FirstName} {LastName}";
    }
}
