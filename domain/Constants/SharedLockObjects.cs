namespace Weltetor.Wildcat.Domain.Abstractions.Constants;

public static class SharedLockObjects
{
    /// <summary>
    /// Held by every service that may create the default Firebase app, so only one creates it.
    /// </summary>
    public static readonly object FirebaseCreateAppLock = new();
}
