/*
 * Issues and checks short-lived tokens that carry a one-byte identifier and a payload, encrypted
 * and authenticated with keys derived from a shared secret. For each token, PBKDF2 over the secret
 * and a fresh random salt yields 64 bytes. The first 32 are the AES key and the last 32 the
 * HMAC-SHA256 key. The token layout is a 32-byte MAC, a 32-byte salt, a 16-byte IV, then AES-CBC
 * ciphertext of an 8-byte timestamp, the identifier and the payload. Verification checks the MAC,
 * decrypts, checks the timestamp window and then the identifier. The byte, string and Base64
 * overloads all lead into the two private routines.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AlvoNex.Security {
    public class SsoTokenGenerator {
        /// <summary>
        /// The identifier separates uses of one key: a token made with identifier 1 fails Verify on
        /// a generator built with identifier 2, even with the same key. PBKDF2 runs on every
        /// generate and every verify, so the iteration count sets the cost of each call.
        /// </summary>
        public SsoTokenGenerator(byte identifier, byte[] key, TimeSpan validTimeSpan, int pbkdf2Iterations = 64) {
            this.identifier = identifier;
            this.key = key;
            this.validTimeSpan = validTimeSpan;
            this.pbkdf2Iterations = pbkdf2Iterations;
        }
        /// <summary>
        /// The identifier is put in front of the payload before encryption. With identifier 5 and
        /// data {0xAA}, the bytes encrypted after the timestamp are {5, 0xAA}.
        /// </summary>
        public byte[] Generate(byte[] data) {
            return generateToken(pbkdf2Iterations, key, DateTime.UtcNow, new byte[] {identifier}.Concat(data).ToArray());
        }
        public byte[] Generate(string data) {
            return generateToken(pbkdf2Iterations, key, DateTime.UtcNow, new byte[] {identifier}.Concat(System.Text.Encoding.UTF8.GetBytes(data)).ToArray());
        }
        /// <summary>
        /// The result is plain Base64 of the binary token, for callers that need text.
        /// </summary>
        public string GenerateBase64(string data) {
            return Convert.ToBase64String(generateToken(pbkdf2Iterations, key, DateTime.UtcNow, new byte[] {identifier}.Concat(System.Text.Encoding.UTF8.GetBytes(data)).ToArray()));
        }
        public bool Verify(byte[] token, out byte[] data) {
            var isValid = false;
            data = null;
             byte[] anyData;
            if (verifyToken(pbkdf2Iterations, key, token, DateTime.UtcNow, validTimeSpan, out anyData)) {
                // The identifier byte is removed only after it matches. Otherwise the output stays
                // null and the result is false, even though the MAC and timestamp were accepted.
                if (anyData.First().Equals(identifier)) {
                    data = anyData.Skip(1).ToArray();
                    isValid = true;
                }
            }
            return isValid;
        }
        /// <summary>
        /// Decodes as UTF-8 the payload bytes that the byte overload returns.
        /// </summary>
        public bool Verify(byte[] token, out string data) {
            var isValid = false;
            data = null;
            byte[] anyData;
            if (Verify(token, out anyData)) {
                data = System.Text.Encoding.UTF8.GetString(anyData);
                isValid = true;
            }
            return isValid;
        }
        /// <summary>
        /// Malformed Base64 returns false instead of throwing. The rest repeats the checks of the
        /// byte overload.
        /// </summary>
        public bool VerifyBase64(string tokenBase64, out byte[] data) {
            byte[] token;
            try {
                token = Convert.FromBase64String(tokenBase64);
            } catch (Exception) {
                data = null;
                return false;
            }
            var isValid = false;
            data = null;
             byte[] anyData;
            if (verifyToken(pbkdf2Iterations, key, token, DateTime.UtcNow, validTimeSpan, out anyData)) {
                if (anyData.First().Equals(identifier)) {
                    data = anyData.Skip(1).ToArray();
                    isValid = true;
                }
            }
            return isValid;
        }
        public bool VerifyBase64(string tokenBase64, out string data) {
            var isValid = false;
            data = null;
            byte[] anyData;
            if (VerifyBase64(tokenBase64, out anyData)) {
                data = System.Text.Encoding.UTF8.GetString(anyData);
                isValid = true;
            }
            return isValid;
        }
        private static byte[] generateToken(int pbkdf2Iterations, byte[] key, DateTime dateTime, byte[] data) {
            // A fresh salt and IV for every token mean the same data never gives the same token
            // twice, and each token gets its own derived keys.
            var salt = new byte[32];
            var iv = new byte[16];
            using (var random = new RNGCryptoServiceProvider()) {
                random.GetBytes(salt);
                random.GetBytes(iv);
            }
            byte[] derivedBytes;
            // This constructor uses HMAC-SHA1 as the PBKDF2 function, and the same call in
            // verifyToken must match it.
            using (var deriveBytes = new Rfc2898DeriveBytes(key, salt, pbkdf2Iterations)) {
                derivedBytes = deriveBytes.GetBytes(64);
            }
            var encryptionKey = new byte[32];
            var hmacKey = new byte[32];
            Array.Copy(derivedBytes, 0, encryptionKey, 0, 32);
            Array.Copy(derivedBytes, 32, hmacKey, 0, 32);
            // The 8-byte timestamp leads the plaintext. A 5-byte payload plus the identifier gives
            // 14 plaintext bytes. PKCS7 pads them to 16 bytes of ciphertext, so the token is 32 +
            // 32 + 16 + 16 = 96 bytes.
            var plaintext = BitConverter.GetBytes(dateTime.ToBinary()).Concat(data).ToArray();
             byte[] ciphertext;
            using (var aesAlg = Aes.Create()) {
                aesAlg.Key = encryptionKey;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.IV = iv;
                using (var encryptor = aesAlg.CreateEncryptor())
                using (var ms = new MemoryStream()) {
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
                        using (var bw = new BinaryWriter(cs)) {
                            bw.Write(plaintext);
                        }
                        // This is read after the BinaryWriter is disposed. Disposing the writer
                        // closes the CryptoStream, which writes the final padded block.
                        // MemoryStream.ToArray still works once the stream is closed.
                        ciphertext = ms.ToArray();
                    }
                }
            }
            var signedData = salt.Concat(iv).Concat(ciphertext).ToArray();
            using (var hmacAlgorithm = new HMACSHA256(hmacKey)) {
                // The MAC covers the salt, IV and ciphertext, and is placed in front of them.
                return hmacAlgorithm.ComputeHash(signedData).Concat(signedData).ToArray();
            }
        }
        /// <summary>
        /// Any exception, such as a token too short to slice or bad padding after decryption, is
        /// caught, and the method returns false.
        /// </summary>
        private static bool verifyToken(int pbkdf2Iterations, byte[] key, byte[] token, DateTime dateTime, TimeSpan allowedTimeSpan, out byte[] data) {
            data = null;
            var isValid = false;
            try {
                var hmac = token.Take(32).ToArray();
                var signedPart = token.Skip(32).ToArray();
                var salt = signedPart.Take(32).ToArray();
                byte[] derivedBytes;
                using (var deriveBytes = new Rfc2898DeriveBytes(key, salt, pbkdf2Iterations)) {
                    derivedBytes = deriveBytes.GetBytes(64);
                }
                var encryptionKey = new byte[32];
                var hmacKey = new byte[32];
                Array.Copy(derivedBytes, 0, encryptionKey, 0, 32);
                Array.Copy(derivedBytes, 32, hmacKey, 0, 32);
                byte[] computedHmac;
                using (var hmacAlgorithm = new HMACSHA256(hmacKey)) {
                    computedHmac = hmacAlgorithm.ComputeHash(signedPart);
                }
                // The MAC is checked before any decryption, so tampered ciphertext never reaches
                // the padding check. Every byte is compared, so the time taken does not tell how
                // many leading bytes match.
                var difference = computedHmac.Length ^ hmac.Length;
                // The length difference is folded in first, so a truncated MAC cannot pass by
                // matching only a prefix.
                for (var i = 0; i < computedHmac.Length && i < hmac.Length; i++) {
                    difference |= computedHmac[i] ^ hmac[i];
                }
                if (difference != 0) {
                    return false;
                }
                // These offsets inside the signed part follow the layout: 32 bytes of salt, then
                // the 16-byte IV, then the ciphertext to the end.
                var iv = signedPart.Skip(32).Take(16).ToArray();
                var ciphertext = signedPart.Skip(48).ToArray();
                 byte[] plaintext;
                 byte[] timestampBytes;
                using (var aesAlg = Aes.Create()) {
                    aesAlg.Key = encryptionKey;
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.IV = iv;
                    using (var decryptor = aesAlg.CreateDecryptor())
                    using (var ms = new MemoryStream(ciphertext)) {
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read)) {
                            var outputStream = new MemoryStream();
                            cs.CopyTo(outputStream);
                            plaintext = outputStream.ToArray();
                            timestampBytes = plaintext.Take(8).ToArray();
                        }
                    }
                }
                var timestamp = DateTime.FromBinary(BitConverter.ToInt64(timestampBytes, 0));
                // Duration makes the window symmetric. With a 5-minute window, a token stamped 3
                // minutes in the past or in the future passes, but one 6 minutes off fails.
                if ((dateTime - timestamp).Duration() < allowedTimeSpan) {
                    data = plaintext.Skip(8).ToArray();
                    isValid = true;
                }
            } catch (Exception) {
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// The key is kept as given and used only as PBKDF2 input, never directly as an AES or HMAC
        /// key.
        /// </summary>
        private readonly byte identifier;
        private readonly byte[] key;
        private readonly int pbkdf2Iterations;
        private readonly TimeSpan validTimeSpan;
    }
}
