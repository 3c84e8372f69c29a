/*
 * Pairs an access token with a refresh token and sets Expiry 21600 seconds (six hours) after
 * construction, so IsExpiring turns true five hours fifty minutes later.
 */
using System;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public class SalesForceToken : Expirable {

		[JsonProperty]
		public readonly string Access_Token;

		[JsonProperty]
		public readonly string Refresh_Token;

		public SalesForceToken(string token, string refreshToken) : base() {
			Access_Token = token;
			Refresh_Token = refreshToken;
			Expiry = DateTime.UtcNow.AddSeconds (21600); //6 hour expiration
		}

	}
}
