using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AlvoNex.Util.Security {
    /// <summary>
    /// Thrown by Extract for any token that is not a valid, current token of this generator.
    /// </summary>
    public class JsonTokenGeneratorException : Exception {
        public JsonTokenGeneratorException(string message, Exception inner = null) : base(message, inner) {}
    }

    /// <summary>
    /// Signs a JSON payload as a base64 token laid out as identifier | time (8, UTC ticks in
    /// machine byte order) | nonce (16) | UTF-8 JSON | HMAC-SHA256 (32) of everything before it
    /// under key.
    /// </summary>
    public class JsonTokenGenerator<T> {
        const int TimeSize = 8;
        const int NonceSize = 16;
        const int MacSize = 32;

        public JsonTokenGenerator(byte[] identifier, byte[] key) : this(identifier, key, new RNGCryptoServiceProvider()) {}

        public JsonTokenGenerator(byte[] identifier, byte[] key, RandomNumberGenerator rng) {
            this.identifier = identifier;
            this.key = key;
            this.rng = rng;
        }

        public string Generate(T token, DateTime now) {
            var nonce = new byte[NonceSize];
            rng.GetBytes(nonce);
            var body = identifier.Concat(BitConverter.GetBytes(now.ToUniversalTime().Ticks)).Concat(nonce)
                .Concat(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(token))).ToArray();
            return Convert.ToBase64String(body.Concat(Sign(body)).ToArray());
        }

        /// <summary>
        /// Returns the payload of a token made by a generator with the same identifier and key at
        /// most maxAge away from now, in either direction.
        /// </summary>
        public T Extract(string token, DateTime now, TimeSpan maxAge) {
            byte[] data;
            try {
                data = Convert.FromBase64String(token);
            } catch (Exception e) when (e is ArgumentNullException || e is FormatException) {
                throw new JsonTokenGeneratorException("Token is not base64", e);
            }
            var header = identifier.Length + TimeSize + NonceSize;
            if (data.Length < header + MacSize || !data.Take(identifier.Length).SequenceEqual(identifier)) {
                throw new JsonTokenGeneratorException("Token has another identifier");
            }
            var body = data.Take(data.Length - MacSize).ToArray();
            var mac = Sign(body);
            var difference = 0;
            for (var i = 0; i < MacSize; i++) {
                difference |= mac[i] ^ data[body.Length + i];
            }
            if (difference != 0) {
                throw new JsonTokenGeneratorException("Token signature is invalid");
            }
            var time = new DateTime(BitConverter.ToInt64(body, identifier.Length), DateTimeKind.Utc);
            if ((now.ToUniversalTime() - time).Duration() > maxAge) {
                throw new JsonTokenGeneratorException("Token has expired");
            }
            try {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body, header, body.Length - header));
            } catch (Exception e) {
                throw new JsonTokenGeneratorException("Token payload is not readable", e);
            }
        }

        byte[] Sign(byte[] body) {
            using (var hmac = new HMACSHA256(key)) {
                return hmac.ComputeHash(body);
            }
        }

        readonly byte[] identifier;
        readonly byte[] key;
        readonly RandomNumberGenerator rng;
    }
}
