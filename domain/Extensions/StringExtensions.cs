namespace Weltetor.Wildcat.Domain.Abstractions.Extensions;

public static class StringExtensions
{
    public static bool IsNullEmptyOrWhiteSpace(this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }
}
