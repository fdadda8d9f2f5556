/*
 * Unit tests for the signed token generators, covering session, request, response and SSO gateway
 * tokens. They check round trips and refusal on tampering, a wrong key, the wrong token type, and
 * an age outside the limit. A fixed key and a fixed instant make every age exact.
 */
using System;
using System.Text;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Security;
using AlvoNex.Util.Security;
using Xunit;

namespace AlvoNex.Tests {
    public class TokenTests {
        static readonly byte[] Key = Encoding.UTF8.GetBytes("secret");
        /// <summary>
        /// A fixed UTC instant, so the age checks do not depend on the clock.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
        static readonly TimeSpan Age = TimeSpan.FromMinutes(5);

        [Fact]
        public void SessionTokenRoundTrips() {
            var token = new SessionTokenGenerator(Key).Generate(new SessionToken("dom\\alice", false, "https://h/RDWeb/Pages/") { Nonce = "n" }, Now);
            // Extracted 4 minutes later, within the 5-minute Age, so every field including Nonce
            // comes back.
            var back = new SessionTokenGenerator(Key).Extract(token, Now.AddMinutes(4), Age);
            Assert.Equal(("dom\\alice", false, "https://h/RDWeb/Pages/", "n"), (back.Username, back.Authenticated, back.RedirectUri, back.Nonce));
        }

        [Fact]
        public void ExtractRefusesEveryBadToken() {
            var session = new SessionTokenGenerator(Key);
            var token = session.Generate(new SessionToken("alice", true, null), Now);
            var bytes = Convert.FromBase64String(token);
            // Flips one bit in the byte 40 from the end, changing the decoded token after it was
            // signed.
            bytes[bytes.Length - 40] ^= 1;
            // Signed with the same key, but built by the generic generator with a different first
            // argument and a plain string payload.
            var notJson = new JsonTokenGenerator<string>(new byte[] { 0x0a, 0xff, 0xeb, 0xaa }, Key).Generate("x", Now);
            // Null, non-base64, too short, tampered, not a session payload, another key, and a
            // web-client session token under the same key: each must throw
            // JsonTokenGeneratorException.
            foreach (var bad in new[] {
                null, "not*base64", "AAAA", Convert.ToBase64String(bytes), notJson,
                new SessionTokenGenerator(Encoding.UTF8.GetBytes("other")).Generate(new SessionToken("alice", true, null), Now),
                new WebClientSessionTokenGenerator(Key).Generate(new WebClientSessionToken("alice", true), Now) }) {
                Assert.Throws<JsonTokenGeneratorException>(() => session.Extract(bad, Now, Age));
            }
            // Six minutes after or before issue falls outside the 5-minute Age, so tokens are
            // refused in both directions.
            Assert.Throws<JsonTokenGeneratorException>(() => session.Extract(token, Now.AddMinutes(6), Age));
            Assert.Throws<JsonTokenGeneratorException>(() => session.Extract(token, Now.AddMinutes(-6), Age));
        }

        [Fact]
        public void RequestAndResponseTokensDoNotPassForEachOther() {
            var api = Encoding.UTF8.GetBytes("api-key");
            var request = new RequestTokenGenerator(api).Generate(new RequestToken { Nonce = "n", ApplicationId = "app", Username = "u" }, Now);
            Assert.Equal("app", new RequestTokenGenerator(api).Extract(request, Now, Age).ApplicationId);
            // A request token does not extract as a response token under the same key.
            Assert.Throws<JsonTokenGeneratorException>(() => new ResponseTokenGenerator(api).Extract(request, Now, Age));
        }

        [Fact]
        public void SsoTokenVerifiesOnlyUnderItsIdentifierKeyAndLifetime() {
            // Identifier 255, a one-minute lifetime, and 16 as the last argument.
            var generator = new SsoTokenGenerator(255, Key, TimeSpan.FromMinutes(1), 16);
            var token = generator.Generate(Encoding.UTF8.GetBytes("dom\\alice"));
            Assert.True(generator.Verify(token, out string user));
            Assert.Equal("dom\\alice", user);
            // Changing the identifier, changing the key, or setting the lifetime to zero each
            // makes verification fail.
            Assert.False(new SsoTokenGenerator(254, Key, TimeSpan.FromMinutes(1), 16).Verify(token, out user));
            Assert.False(new SsoTokenGenerator(255, Encoding.UTF8.GetBytes("other"), TimeSpan.FromMinutes(1), 16).Verify(token, out user));
            Assert.False(new SsoTokenGenerator(255, Key, TimeSpan.Zero, 16).Verify(token, out user));
            // Flipping a bit at byte 90 of the raw token also fails verification.
            token[90] ^= 1;
            Assert.False(generator.Verify(token, out user));
        }

        [Fact]
        public void SsoTokenBase64Forms() {
            var generator = new SsoTokenGenerator(1, Key, TimeSpan.FromMinutes(1), 16);
            // Both GenerateBase64 and base64 of the raw Generate output verify. VerifyBase64 can
            // return the user as a string or as bytes.
            Assert.True(generator.VerifyBase64(generator.GenerateBase64("bob"), out string user));
            Assert.Equal("bob", user);
            Assert.True(generator.VerifyBase64(Convert.ToBase64String(generator.Generate("bob")), out byte[] data));
            Assert.Equal("bob", Encoding.UTF8.GetString(data));
            // Input that is not base64 returns false rather than throwing.
            Assert.False(generator.VerifyBase64("%%", out user));
        }
    }
}
