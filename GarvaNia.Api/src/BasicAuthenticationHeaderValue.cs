/*
 * Builds Basic authorization headers from a user and password, given directly, as a
 * NetworkCredential or as a Credentials email, each passed through EncodeCredential before the
 * base constructor gets the scheme.
 */
using System;
using System.Text;
using System.Net.Http.Headers;
using System.Net;
using GarvaNia.Api.Auth;

namespace GarvaNia.Api
{
    public class BasicAuthenticationHeaderValue : AuthenticationHeaderValue
    {
        public BasicAuthenticationHeaderValue(string user, string password)
            : base("Basic", EncodeCredential(user, password))
        {
        }

        public BasicAuthenticationHeaderValue(NetworkCredential credentials)
            : base("Basic", EncodeCredential(credentials.UserName, credentials.Password))
        {
        }

        public BasicAuthenticationHeaderValue(Credentials credentials)
            : base("Basic", EncodeCredential(credentials.Email, credentials.Password))
        {
        }

        public static string EncodeCredential(string user, string password)
        {
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new ArgumentNullException("user");
            }

            if (password == null)
            {
                password = "";
            }

            // The user and password are joined with a colon and the UTF-8 bytes are
            // Base64-encoded: user "a" with password "b" becomes "a:b", then "YTpi"; a null
            // password yields "a:".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }
    }
}
