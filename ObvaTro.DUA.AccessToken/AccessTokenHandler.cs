/*
 * Turns an organization's access settings into an encrypted Base64 text token and back again.
 * GenerateToken checks its inputs, fills a DuaAccessToken with a fresh GUID, serializes it to JSON
 * and passes it to Encrypt; DeserializeToken reverses that path through DecryptString and JSON
 * deserialization. Both directions build a 32-byte AES key from the passphrase with GetKeyBytes
 * and use the same fixed 16-byte IV, so a token only reads back with the passphrase that made it.
 * The class keeps no state between calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Text;

namespace ObvaTro.DUA.AccessToken
{
    public class AccessTokenHandler : IAccessTokenHandler
    {
        /// <summary>
        /// Throws ArgumentNullException for a null, empty or whitespace passphrase, organization ID
        /// or endpoint; the optional values may stay null and are written to the JSON as null.
        /// </summary>
        public string GenerateToken(string passphrase, string organizationId, string duaEndpoint,
            string applicationId = null,string applicationSecret = null, string tenantId = null, DateTime? expirationDate = null)
        {
            if (String.IsNullOrWhiteSpace(passphrase))
                throw new ArgumentNullException(nameof(passphrase));
            if (String.IsNullOrWhiteSpace(organizationId))
                throw new ArgumentNullException(nameof(organizationId));
            if (String.IsNullOrWhiteSpace(duaEndpoint))
                throw new ArgumentNullException(nameof(duaEndpoint));

            // A new GUID in TokenId makes each token's plaintext, and so its ciphertext, differ
            // even when every other input is the same.
            var dat = new DuaAccessToken
            {
                TokenId = Guid.NewGuid().ToString(),
                OrganizationId = organizationId,
                DuaEndpoint = duaEndpoint,
                ApplicationId=applicationId,
                ApplicationSecret = applicationSecret,
                TenantIdName=tenantId,
                ExpirationDate=expirationDate
            };

            var serializedDat = JsonConvert.SerializeObject(dat);

            var token = Encrypt(passphrase, serializedDat);

            return token;
        }

        public DuaAccessToken DeserializeToken(string passphrase, string token)
        {
            if (String.IsNullOrWhiteSpace(passphrase))
                throw new ArgumentNullException(nameof(passphrase));
            if (String.IsNullOrWhiteSpace(token))
                throw new ArgumentNullException(nameof(token));

            // Text that is not valid Base64 makes DecryptString throw a FormatException instead of
            // returning null.
            var json = DecryptString(passphrase, token);

            if (json != null)
            {
                var dat = JsonConvert.DeserializeObject<DuaAccessToken>(json);

                return dat;
            }

            return null;
        }

        private byte[] GetKeyBytes(string passphrase)
        {
            // The key is 32 bytes of UTF-8, so the length is counted in bytes, not characters.
            int nLength = Encoding.UTF8.GetByteCount(passphrase);

            if (nLength < 32)
            {
                // Shorter passphrases are left-padded with spaces, each one UTF-8 byte, so the
                // result is exactly 32 bytes; "abc" (3 bytes) gets 29 spaces.
                return Encoding.UTF8.GetBytes(passphrase.PadLeft(passphrase.Length + 32 - nLength));
            }

            if (nLength == 32)
            {
                return Encoding.UTF8.GetBytes(passphrase);
            }

            // Longer passphrases keep only their first 32 UTF-8 bytes, so passphrases that share
            // those bytes give the same key.
            byte[] key = new byte[32];
            Array.Copy(Encoding.UTF8.GetBytes(passphrase), key, 32);
            return key;
        }

        private string Encrypt(string passphrase, string plainText)
        {
            // Our initialization vector has to be 16 bytes
            byte[] iv = new byte[16];

            byte[] encrypted;

            using (Aes cipher = Aes.Create())
            {
                cipher.Key = GetKeyBytes(passphrase);
                cipher.IV = iv;

                ICryptoTransform encryptor = cipher.CreateEncryptor(cipher.Key, cipher.IV);

                using (var stream = new MemoryStream())
                using (var crypto = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                {
                    using (var writer = new StreamWriter(crypto))
                    {
                        writer.Write(plainText);
                    }

                    // ToArray runs after the writer is disposed, which closes the CryptoStream and
                    // writes the final padded block; a MemoryStream still allows ToArray once
                    // closed.
                    encrypted = stream.ToArray();
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Mirrors Encrypt, with the same key derivation and IV: Base64 in, UTF-8 text out.
        /// </summary>
        private string DecryptString(string passphrase, string cipherText)
        {
            // Our initialization vector has to be 16 bytes
            byte[] iv = new byte[16];

            var encrypted = Convert.FromBase64String(cipherText);

            using (Aes cipher = Aes.Create())
            {
                cipher.Key = GetKeyBytes(passphrase);
                cipher.IV = iv;

                ICryptoTransform decryptor = cipher.CreateDecryptor(cipher.Key, cipher.IV);

                using (var stream = new MemoryStream(encrypted))
                using (var crypto = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
