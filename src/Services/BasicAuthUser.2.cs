using System;
using System.Collections.Generic;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services
{
    /// <summary>
    /// Basic-auth user; the name None marks a rejected or unknown user.
    /// </summary>
    public class BasicAuthUser
    {
        public const string None = "None";

        /// <summary>
        /// Throws on bad base64. Also throws when there is no colon, because Substring then gets
        /// -1.
        /// </summary>
        public static string GetName(string base64string)
        {
            var bytes = Convert.FromBase64String(base64string);

            var income = Encoding.UTF8.GetString(bytes);
            var sep = income.IndexOf(":", StringComparison.Ordinal);

            return income.Substring(0, sep);

        }

        /// <summary>
        /// Splits at the first colon, so "alice:pa:ss" gives ("alice", "pa:ss"). Returns null when
        /// there is no colon or the username is empty.
        /// </summary>
        public static KeyValuePair<string, string>? GetUsernameAndPassword(string authHeader)
        {
            var bytes = Convert.FromBase64String(authHeader);
            var income = Encoding.UTF8.GetString(bytes);
            var sep = income.IndexOf(":", StringComparison.Ordinal);

            if (sep <= 0)
            {
                return null;
            }

            return new KeyValuePair<string, string>(income.Substring(0, sep), income.Substring(sep + 1));
        }

        /// <summary>
        /// Null and the None name both mean the user is not signed in.
        /// </summary>
        internal static bool IsValidUser(BasicAuthUser user)
        {
            return user != null && user.Name != None;
        }

        /// <summary>
        /// The default user carries the None name, so IsValidUser rejects it.
        /// </summary>
        public BasicAuthUser()
        {
            Name = BasicAuthUser.None;
        }

        /// <summary>
        /// A null or empty name throws, so only real names reach this constructor.
        /// </summary>
        public BasicAuthUser(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            Name = name;
        }

        public string Name { get; set; }
        
        public string Password { get; set; }
    }
}
