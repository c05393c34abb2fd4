/*
 * Holds a pre-order user's email, PIN and host flag, set either directly or from the payload of a
 * pre-order token.
 */
namespace Weltetor.Wildcat.Authentication.Services;

using Weltetor.Wildcat.Authentication.Services.PreOrder;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

public class PreOrderAuthUser : IPreOrderAuthUser
{
    public PreOrderAuthUser(string email,
                            string pin,
                            bool   isHost)
    {
        this.Email  = email;
        this.Pin    = pin;
        this.IsHost = isHost;
    }

    public string Email  { get; set; }

    public string Pin    { get; set; }

    public bool   IsHost { get; set; }


    /// <summary>
    /// Payload extraction happens in PreOrderValidationService, and this method copies the
    /// payload's Email, Pin and Host into a new instance.
    /// </summary>
    public static PreOrderAuthUser GetUserFromToken(string preOrderToken)
    {
        var payload = PreOrderValidationService.GetPreOrderTokenPayload(preOrderToken);

        return new PreOrderAuthUser(payload.Email,
                                    payload.Pin,
                                    payload.Host);
    }
}
