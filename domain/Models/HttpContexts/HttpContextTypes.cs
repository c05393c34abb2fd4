namespace Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

/// <summary>
/// Which credential describes the caller.
/// </summary>
public enum HttpContextTypes
{
    None,
    Token,
    ApiToken,
    BasicAuth
}
