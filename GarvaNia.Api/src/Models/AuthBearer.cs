/*
 * Holds the authentication response, mapped from the jwt, token_type and expires_in JSON
 * properties.
 */
using Newtonsoft.Json;

namespace GarvaNia.Api.Models
{
    public class AuthBearer
    {
        [JsonProperty("jwt")]
        public string Token { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int Expires { get; set; }
    }
}
