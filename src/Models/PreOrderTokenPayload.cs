/*
 * JSON payload of a pre-order token; Exp holds the expiry in Unix seconds, and a value of zero or
 * below is rejected.
 */
namespace Weltetor.Wildcat.Authentication.Models
{
    public class PreOrderTokenPayload
    {
        public string Email { get; set; }
        public string Pin { get; set; }
        public bool Host { get; set; }
        public long Exp { get; set; }
    }
}
