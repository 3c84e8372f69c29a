/*
 * Static helpers for the request-signing scheme. They build the signing text, give the current
 * date in RFC 1123 form, compute HMAC-SHA1 as lowercase hex, encode and decode base64 over UTF-8,
 * and format the Bearer header. RemoteSupportManager chains them in that order for every request,
 * and SitelinkJWT uses DecodeBase64 to read a token payload.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using Newtonsoft.Json;

using PCLCrypto;

namespace SiteLinkPCL
{
	public static class SelvatroOneHelper
    {

		/// <summary>
		/// Joins the parts with \n and ends with a blank line. requestParam goes in as given even
		/// when empty, which leaves an empty line. With contentMD5 set, a Content-MD5 line follows
		/// the Date line.
		/// </summary>
		public static string GenerateSelvatroOneSignature(string credentials, string request, string requestPath, string requestParam, string date, string contentMD5)
		{
			// Example of a signing string for the request:

			// <machine_json_string_without_line_breaks>
			// PUT
			// /v1/sites/<machine_uuid>/properties.json
			// Tue, 25 Feb 2014 17:45:17 GMT
			// M9e88db04dde31b301ef1967f52a769f9

			// make signature

			if (contentMD5 != null) {
				
				string fmt = "{0}\n{1}\n{2}\n{3}\nDate: {4}\nContent-MD5: {5}\n\n";
				string signature = string.Format(fmt, credentials, request, requestPath, requestParam, date, contentMD5);

				return signature;
			}

			string fmt2 = "{0}\n{1}\n{2}\n{3}\nDate: {4}\n\n";
				string signature2 = string.Format(fmt2, credentials, request, requestPath, requestParam, date);

			return signature2;
		}

		/// <summary>
		/// The "r" pattern does not convert the value to UTC, so calling UtcNow is what makes its
		/// GMT suffix true.
		/// </summary>
		public static string CurrentRFC1123Date()
		{

			DateTimeFormatInfo dateTimeFormatInfo = new System.Globalization.CultureInfo("en-US").DateTimeFormat;
			return DateTime.UtcNow.ToString("r", dateTimeFormatInfo); 

		}

		/// <summary>
		/// Computes HMAC-SHA1 keyed with the UTF-8 bytes of key over the UTF-8 bytes of data, and
		/// returns the 20-byte MAC as 40 lowercase hex characters.
		/// </summary>
		public static string HMACSHA1ForString(string data, string key)
		{
            var hap = WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(MacAlgorithm.HmacSha1);
            var bytesK = Encoding.UTF8.GetBytes(key);
            var bytesD = Encoding.UTF8.GetBytes(data);
            var hash = hap.CreateHash(bytesK);
            hash.Append(bytesD);
            var hashValue = hash.GetValueAndReset();
            var sb = new StringBuilder();

            for ( int i = 0; i < hashValue.Length; i++ )
            {
                // X2 keeps leading zeros, so byte 0x0A becomes 0A, then 0a after ToLower.
                sb.Append(hashValue[i].ToString("X2"));
            }

            return sb.ToString().ToLower();
		}



		public static string EncodeBase64(string input)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
		}

		/// <summary>
		/// The input must be standard, padded base64 or Convert throws; SitelinkJWT converts
		/// base64url into that form first.
		/// </summary>
		public static string DecodeBase64(string input)
		{
			byte[] data = Convert.FromBase64String(input);
			return  Encoding.UTF8.GetString(data,0, data.Length);
		}

		/// <summary>
		/// Example: credentials64 abc and signatureHash 12ef give "Bearer abc.12ef".
		/// </summary>
		public static string GenerateAuthHeaderWithCredential64(string credentials64, string signatureHash)
		{
			string fmt = "Bearer {0}.{1}";
			return string.Format (fmt, credentials64, signatureHash);
		}

		public static string GetMD5Hash(string input)
		{

            var hap = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Md5);
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = hap.HashData(bytes);
            return Convert.ToBase64String(hash);
		}

    }
}
