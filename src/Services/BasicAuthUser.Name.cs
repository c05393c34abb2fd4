/*
 * Part of BasicAuthUser: extracts a user name from Basic credentials and builds a user with a
 * required name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Weltetor.Wildcat.Authentication.Services
{
    public partial class BasicAuthUser
    {
        public const string None = "None";

        /// <summary>
        /// Base64 of "alice:pw" gives "alice"; text without a colon makes Substring throw, as does
        /// invalid base64 in FromBase64String.
        /// </summary>
        public static string GetName(string base64string)
        {
            var bytes = Convert.FromBase64String(base64string);

            var income = Encoding.UTF8.GetString(bytes);
            var sep = income.IndexOf(":", StringComparison.Ordinal);

            return income.Substring(0, sep);

        }

        public BasicAuthUser(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            Name = name;
        }
    }
}
