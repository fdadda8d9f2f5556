namespace AlvoNex
{
    using AlvoNex.Util.Security;
    using Newtonsoft.Json;
    using System.Security.Cryptography;

    /// <summary>
    /// Payload of the web client session cookie. The JSON names are part of the stored format and
    /// must stay stable for cookies already issued.
    /// </summary>
    public class WebClientSessionToken
    {
        public WebClientSessionToken(string username, bool authenticated)
        {
            Username = username;
            Authenticated = authenticated;
        }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "authenticated")]
        public bool Authenticated { get; set; }

        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }
    }
    
    /// <summary>
    /// Signs and verifies web client session cookies with the module's secret key, so tokens from
    /// one server only verify with the same key.
    /// </summary>
    internal class WebClientSessionTokenGenerator : JsonTokenGenerator<WebClientSessionToken>
    {
        /// <summary>
        /// Fixed tag bytes that mark tokens made by this generator. Changing them invalidates every
        /// web client cookie already issued.
        /// </summary>
        private static readonly byte[] identifier = { 0x0B, 0xFF, 0xEB, 0xBB };

        /// <summary>
        /// Creates a new <see cref="WebClientSessionTokenGenerator" /> with the associated key.
        /// </summary>
        /// <param name="key">Key to use to sign the tokens.</param>
        public WebClientSessionTokenGenerator(byte[] key) : base(identifier, key)
        {
        }

        /// <summary>
        /// Creates a new <see cref="WebClientSessionTokenGenerator" /> with the associated key and
        /// the given <see cref="RandomNumberGenerator" />.
        /// </summary>
        /// <param name="key">Key to use to sign the tokens.</param>
        /// <param name="rng"><see cref="RandomNumberGenerator" /> to use to generate nonce values in the tokens.</param>
        public WebClientSessionTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng)
        {
        }
    }
}
