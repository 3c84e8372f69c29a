/*
 * Pins the request-signing helpers: the string-to-sign layout, the HMAC-SHA1 and MD5 encodings,
 * and the Bearer header built from a Base64 credential and a signature. The outputs chain: the
 * string-to-sign feeds the HMAC, and the credential plus the HMAC make the header.
 */
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class SelvatroOneHelperTests
    {
        const string Date = "Tue, 25 Feb 2014 17:45:17 GMT";

        [Fact]
        public void StringToSignHasEachPartOnItsLineWithOptionalContentMD5()
        {
            // The lines are content, method, path, query and the Date header, then a blank line;
            // with a null MD5 no Content-MD5 line is written.
            Assert.Equal("{\"lease\":\"1\"}\nGET\n/v1/x\na=1\nDate: " + Date + "\n\n",
                SelvatroOneHelper.GenerateSelvatroOneSignature("{\"lease\":\"1\"}", "GET", "/v1/x", "a=1", Date, null));
            // An empty query still takes its own empty line, and a given MD5 adds a Content-MD5
            // line after Date.
            Assert.Equal("c\nPUT\n/p\n\nDate: " + Date + "\nContent-MD5: m\n\n",
                SelvatroOneHelper.GenerateSelvatroOneSignature("c", "PUT", "/p", "", Date, "m"));
        }

        [Fact]
        public void HmacIsLowercaseHexAndMD5IsBase64OfTheDigest()
        {
            // Values computed with Python's hmac and hashlib.
            string toSign = SelvatroOneHelper.GenerateSelvatroOneSignature("{\"lease\":\"1\"}", "GET", "/v1/x", "a=1", Date, null);
            // The HMAC is 40 lowercase hex characters; the MD5 is the 16-byte digest in Base64,
            // which is 24 characters with padding.
            Assert.Equal("b0ed16e0de619f27aa1de94a96fb9c1208773ec6", SelvatroOneHelper.HMACSHA1ForString(toSign, "secret"));
            Assert.Equal("XrY7u+Ae7tCTyyK7j1rNww==", SelvatroOneHelper.GetMD5Hash("hello world"));
        }

        [Fact]
        public void HeaderIsBearerCredentialDotSignature()
        {
            string credential64 = SelvatroOneHelper.EncodeBase64("{\"lease\":\"1\"}");
            // The credential's Base64 is kept as it is, padding included, before the dot; decoding
            // it gives the JSON back.
            Assert.Equal("Bearer eyJsZWFzZSI6IjEifQ==.abc", SelvatroOneHelper.GenerateAuthHeaderWithCredential64(credential64, "abc"));
            Assert.Equal("{\"lease\":\"1\"}", SelvatroOneHelper.DecodeBase64(credential64));
        }
    }
}
