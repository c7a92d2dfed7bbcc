/*
 * Carries login credentials as JSON fields email, password and totpcode. The constructor does not
 * store the raw strings: each one is XOR-combined with a built-in key and then Base64-encoded. It
 * also reads the ZepSecret environment variable once, when the struct is built.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace GarvaNia.Api.Auth
{
    public struct Credentials
    {
        [JsonProperty("email")]
        public string Email { get; }

        [JsonProperty("password")]
        public string Password { get; }

        [JsonProperty("totpcode")]
        public string TotpCode { get; }

        private string ZepSecret { get; }

        private const string defaultSecret = "XOR_SECRET_PLACEHOLDER";

        public Credentials(string email, string password, string totpcode = "")
        {
            // A null email, password or totpcode throws here, because XorEncode reads
            // input.Length.
            Email = Convert.ToBase64String(XorEncode(email, defaultSecret));
            Password = Convert.ToBase64String(XorEncode(password, defaultSecret));
            TotpCode = Convert.ToBase64String(XorEncode(totpcode, defaultSecret));
            ZepSecret = Environment.GetEnvironmentVariable("ZepSecret");
        }

        static byte[] XorEncode(string input, string secret = defaultSecret)
        {
            // The appended null character lengthens the key cycle by one, and XOR with zero leaves
            // that input byte unchanged; position i uses key character i % (secret.Length + 1).
            secret += "\0";
            var output = new byte[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                // The input is encoded one character at a time with ASCII, so any non-ASCII
                // character becomes '?' before the XOR.
                var inputByte = Encoding.ASCII.GetBytes(input.Substring(i, 1))[0];
                var secretByte = Encoding.ASCII.GetBytes(secret.Substring(i % secret.Length, 1))[0];
                output[i] = (byte)(inputByte ^ secretByte);
            }
            return output;
        }
    }
}
