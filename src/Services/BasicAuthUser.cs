/*
 * Represents one basic-auth account and provides the checks and parsing shared by the basic
 * authentication services.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services;

public partial class BasicAuthUser : IBasicAuthUser
{
    public BasicAuthUser(Guid id, string name, string userName, string password)
    {
        Id = id;
        Name = name;
        UserName = userName;
        Password = password;
    }

    /// <summary>
    /// Leaves every property at its default, so the instance fails IsValidUser until all four
    /// values are set.
    /// </summary>
    public BasicAuthUser()
    {
    }

    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// All four fields must be set; an empty Guid counts as missing. The None name marks a
    /// rejected or unknown user.
    /// </summary>
    public static bool IsValidUser(BasicAuthUser? basicAuthUser)
    {
        return basicAuthUser is not null
            && basicAuthUser.Id != Guid.Empty
            && !string.IsNullOrEmpty(basicAuthUser.Name)
            && !string.IsNullOrEmpty(basicAuthUser.UserName)
            && !string.IsNullOrEmpty(basicAuthUser.Password)
            && basicAuthUser.Name != None;
    }

    public static KeyValuePair<string, string>? GetUsernameAndPassword(string? base64)
    {
        if (base64 is null)
        {
            return null;
        }

        // Text that is not valid Base64 makes Convert.FromBase64String throw FormatException
        // instead of returning null.
        var bytes = Convert.FromBase64String(base64);

        // Splitting at most once keeps colons inside the password: "ann:a:b" gives user "ann" and
        // password "a:b". Text without a colon gives a single part, and the method returns null.
        var decodedArray = Encoding.UTF8.GetString(bytes).Split(':', 2);

        if (decodedArray.Length != 2)
        {
            return null;
        }

        return new KeyValuePair<string, string>(decodedArray[0], decodedArray[1]);
    }

    public override string ToString()
    {
        // Leaves the password out, so the value can be written to logs.
        return $"{Name}-{Id}";
    }
}
