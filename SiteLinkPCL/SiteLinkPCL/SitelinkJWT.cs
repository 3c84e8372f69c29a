/*
 * Wraps a raw JWT string and sets Expirable.Expiry from its payload's exp, read as seconds since
 * the Unix epoch.
 */
using System;

using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public class SitelinkOwnerJWT {

		public readonly SitelinkJWT JWT;
		public readonly string OwnerID;

		/// <summary>
		/// Only owner.JWT[0] is used, so an empty or null list throws.
		/// </summary>
		public SitelinkOwnerJWT(OwnerInfo owner) {
			JWT = new SitelinkJWT(owner.JWT [0]);
			OwnerID = owner.Owner_UUID;
		}

	}

	public class SitelinkJWT : Expirable
	{
		private readonly string _JWT;

		public SitelinkJWT(string JWTstr)
		{
			_JWT = JWTstr;
			string[] jwtParts = _JWT.Split(new char[]{'.'});

			// Fewer than three dot-separated parts leave Expiry at its default, so IsExpiring
			// reports true.
			if (jwtParts.Length > 2) {

				string exp64 = jwtParts [1].Replace('-', '+').Replace('_', '/');
				// Example: a length of 10 gets (4 - 2) % 4 = 2 "=" characters, and a length of 12
				// gets 0.
				exp64 = exp64.PadRight(exp64.Length + (4 - exp64.Length % 4) % 4, '=');
				string expStr = SelvatroOneHelper.DecodeBase64 (exp64);

				var result = JsonConvert.DeserializeObject<JWTExpInfo>(expStr);
				if(result != null && result.Exp != null)
				{
					DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					this.Expiry = epoch.AddSeconds(Double.Parse(result.Exp));
				}

			}
		}

		public override string ToString() {
			return _JWT;
		}

	}

	public class JWTExpInfo
	{

		public string Exp { get; set;}

		public string Iss { get; set;}

		public string Sub { get; set;}
	}

}
