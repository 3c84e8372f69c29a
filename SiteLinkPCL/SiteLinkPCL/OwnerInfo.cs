/*
 * An owner's UUID with its JWT strings, of which SitelinkOwnerJWT reads only the first.
 */
using System.Collections.Generic;

namespace SiteLinkPCL
{
	public class OwnerInfo {

		public string Owner_UUID { get; set; }
		public List<string> JWT { get; set; }
	}
}
