using System;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public class Expirable
	{

		[JsonProperty]
		protected DateTime Expiry;

		public virtual bool IsExpiring() {
			// True from 600 seconds before Expiry on.
			return ((DateTime.UtcNow - Expiry).TotalSeconds > -600);
		}

	}
}
