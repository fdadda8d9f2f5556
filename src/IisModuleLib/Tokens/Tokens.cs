/*
 * Defines the JSON payloads exchanged during the challenge, with one generator subclass per
 * payload. Each generator passes its own fixed four-byte identifier and the caller's key to
 * JsonTokenGenerator, which builds tokens from these payloads and extracts them again. The
 * JsonProperty names fix the field names in the JSON.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using AlvoNex.Util.Security;

namespace AlvoNex.IisModuleLib.Tokens {

    // Application Request token used to display login page.
    internal class RequestToken {
        /// <summary>
        /// Copied from the challenge session token; the response token must carry the same value
        /// back.
        /// </summary>
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }

    // Factory class used to generate and extract request tokens
    internal class RequestTokenGenerator : JsonTokenGenerator<RequestToken> {
        /// <summary>
        /// Fixed identifier handed to the base generator; each generator in this file uses a
        /// different one.
        /// </summary>
        private static readonly byte[] identifier = { 0x01, 0xff, 0xda, 0xd0 };

        public RequestTokenGenerator(byte[] key) : base(identifier, key) { }
        /// <summary>
        /// Overload taking an explicit random source, passed through to the base.
        /// </summary>
        public RequestTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    }

    // Application Response token used to authenticate session
    internal class ResponseToken {
        /// <summary>
        /// Posted back from the login page; all three fields are compared with the challenge token
        /// and the configuration.
        /// </summary>
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }

    // Factory class
    internal class ResponseTokenGenerator : JsonTokenGenerator<ResponseToken> {
        private static readonly byte[] identifier = { 0x01, 0xff, 0xda, 0xe0 };

        public ResponseTokenGenerator(byte[] key) : base(identifier, key) { }
        public ResponseTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    }

    // Application verification token used to deliver context to the login page
    public class SessionToken {
        /// <summary>
        /// Nonce is not set here; the challenge code assigns it separately.
        /// </summary>
        public SessionToken(string username, bool authenticated, string redirectUri) {
            this.Username = username;
            this.Authenticated = authenticated;
            this.RedirectUri = redirectUri;
        }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "authenticated")]
        public bool Authenticated { get; set; }

        /// <summary>
        /// URL to return to after verification; cleared once the token is authenticated.
        /// </summary>
        [JsonProperty(PropertyName = "redirectUri")]
        public string RedirectUri { get; set; }

        /// <summary>
        /// Present only on challenge tokens and cleared on authentication. A query token without it
        /// is rejected on the login path.
        /// </summary>
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

    }

    // Factory class
    internal class SessionTokenGenerator : JsonTokenGenerator<SessionToken> {
        /// <summary>
        /// Keyed with Conf.SecretKey, unlike the other two generators, which use the API key.
        /// </summary>
        private static readonly byte[] identifier = { 0x0a, 0xff, 0xeb, 0xaa };

        public SessionTokenGenerator(byte[] key) : base(identifier, key) { }
        public SessionTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    };
}
