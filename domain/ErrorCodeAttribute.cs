namespace Weltetor.Wildcat.Domain.Abstractions;

/// <summary>
/// Marks a class whose static Guid fields are error codes handed to clients.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ErrorCodeAttribute : Attribute
{
}
