/*
 * Checks how a token's expiry is read from its payload and when the token counts as expiring.
 */
using System;
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class SitelinkJWTTests
    {
        /// <summary>
        /// Builds an unsigned token whose payload carries exp that many seconds from now, encoded
        /// as base64url: padding trimmed and '+' and '/' swapped for '-' and '_'.
        /// </summary>
        static string JWTExpiringIn(double seconds)
        {
            long exp = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
            string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"exp\":" + exp + ",\"sub\":\"owner?>\"}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "eyJhbGciOiJub25lIn0." + payload + ".sig";
        }

        [Fact]
        public void JWTWithoutExpiryIsKeptAndCountsAsExpiring()
        {
            var jwt = new SitelinkJWT("eyJhbGciOiJub25lIn0.eyJzdWIiOiJvd25lciJ9.sig");
            // A token without a readable expiry is still accepted, and it reports expiring.
            Assert.True(jwt.IsExpiring());
        }

        [Fact]
        public void ExpiryIsReadFromTheBase64UrlPayload()
        {
            // The owner wrapper keeps the owner UUID and wraps the JWT from the list.
            var jwt = new SitelinkOwnerJWT(new OwnerInfo { Owner_UUID = "o1", JWT = new System.Collections.Generic.List<string> { JWTExpiringIn(900) } });
            Assert.Equal("o1", jwt.OwnerID);
            Assert.False(jwt.JWT.IsExpiring());
        }

        [Fact]
        public void IsExpiringFrom600SecondsBeforeExpiry()
        {
            // A token counts as expiring once fewer than 600 seconds remain: 300 seconds left and
            // already expired both count, 700 seconds left does not.
            Assert.True(new SitelinkJWT(JWTExpiringIn(300)).IsExpiring());
            Assert.True(new SitelinkJWT(JWTExpiringIn(-5)).IsExpiring());
            Assert.False(new SitelinkJWT(JWTExpiringIn(700)).IsExpiring());
        }
    }
}
