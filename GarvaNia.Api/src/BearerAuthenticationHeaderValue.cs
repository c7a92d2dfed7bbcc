/*
 * Wraps a token, unchanged, as a Bearer authorization header value.
 */
using System.Net.Http.Headers;

namespace GarvaNia.Api
{
    public class BearerAuthenticationHeaderValue : AuthenticationHeaderValue
    {
        public BearerAuthenticationHeaderValue(string token)
            : base("Bearer", token) { }
    }
}
