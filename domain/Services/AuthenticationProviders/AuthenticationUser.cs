using Weltetor.Wildcat.Domain.Abstractions.ValueObjects;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

public record AuthenticationUser(
    string ProviderUserId,
    EmailAddress EmailAddress,
    Name? Name,
    bool Disabled,
    DateTime? CreationTimestamp,
    DateTime? LastSignInTimestamp,
    bool EmailVerified,
    List<ProviderInfo> ProviderInfos);

public record ProviderInfo(
    string? Uid,
    string? DisplayName,
    string? Email,
    string? PhoneNumber,
    string? PhotoUrl,
    string? ProviderId);
