/*
 * Checks that AccessTokenHandler round-trips a token: a token made by GenerateToken under a
 * passphrase deserializes under the same passphrase to the same fields, while a wrong passphrase
 * or empty arguments make the calls throw.
 */
using System;
using ObvaTro.DUA.AccessToken;
using Xunit;

namespace Tests
{
    public class AccessTokenTests
    {
        [Fact]
        public void GeneratedTokenDeserializesWithTheSamePassphrase()
        {
            var handler = new AccessTokenHandler();
            var expires = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var token = handler.GenerateToken("secret", "org-1", "http://127.0.0.1:5080", "app", "appsecret", "tenant", expires);

            var dat = handler.DeserializeToken("secret", token);

            Assert.Equal("org-1", dat.OrganizationId);
            Assert.Equal("http://127.0.0.1:5080", dat.DuaEndpoint);
            Assert.Equal("app", dat.ApplicationId);
            Assert.Equal("appsecret", dat.ApplicationSecret);
            Assert.Equal("tenant", dat.TenantIdName);
            // ExpirationDate is nullable and is compared only after ToUniversalTime, so the check
            // holds whether the round trip gives back a local or a UTC time for the same instant.
            Assert.Equal(expires, dat.ExpirationDate.Value.ToUniversalTime());
            // No token id is passed in, so GenerateToken supplies one, and the test only requires
            // it to parse as a Guid.
            Assert.True(Guid.TryParse(dat.TokenId, out _));

            // The key is sized in UTF-8 bytes: shorter and longer than 32 bytes.
            foreach (var passphrase in new[] { "pässwörd", new string('é', 20) })
                Assert.Equal("org-1", handler.DeserializeToken(passphrase, handler.GenerateToken(passphrase, "org-1", "http://127.0.0.1:5080")).OrganizationId);
        }

        [Fact]
        public void WrongPassphraseOrEmptyArgumentFails()
        {
            var handler = new AccessTokenHandler();
            var token = handler.GenerateToken("secret", "org-1", "http://127.0.0.1:5080");

            // ThrowsAny accepts any exception type because the test fixes only that a wrong
            // passphrase fails, not how.
            Assert.ThrowsAny<Exception>(() => handler.DeserializeToken("another passphrase", token));
            // A whitespace-only passphrase is expected to count as missing and be rejected with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => handler.DeserializeToken(" ", token));
            Assert.Throws<ArgumentNullException>(() => handler.GenerateToken("secret", "org-1", ""));
        }
    }
}
