using System;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public class Expirable
	{

		[JsonProperty]
		protected DateTime Expiry;

		public virtual bool IsExpiring() {
			// True only once more than 600 seconds have passed after Expiry, not 600 seconds
			// before it.
			return ((DateTime.UtcNow - Expiry).TotalSeconds > 600);
		}

	}
}
