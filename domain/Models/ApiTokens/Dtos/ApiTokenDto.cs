namespace Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens.Dtos;

public class ApiTokenDto
{
    public string Name { get; set; } = string.Empty;

    public bool IsDisabled { get; set; }
}
