/*
 * Shapes deserialized from the support-desk service for pairings and for pair and unpair requests.
 * A pairing ties a UUID, tags and a list of facility strings to one client machine. Pair and
 * unpair requests wrap the same client shape. PairRequestApproval is the type every approve, deny,
 * delete, tag-update and support-request-update call in RemoteSupportManager reads its reply into.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{

	/// <summary>
	/// One page of a desk's pairings; a full page (next_index - first_index == returned_size)
	/// means more may follow.
	/// </summary>
	public class PairingInfo {
		public List<PairingValue> Values { get; set; }
		/// <summary>
		/// GetPairingForSite tests these three fields after each page and then overwrites them with
		/// the newest page's values, so after the merge they describe only the last page read.
		/// </summary>
		public int first_index { get; set; }
		public int next_index { get; set; }
		public int returned_size { get; set; }
	}

	public class PairingValue {
		public string UUID { get; set; }
		public PairingClientDict Client { get; set; }
		public Dictionary<String, String> Tags { get; set; }
		public List<string> Facilities { get; set; }
	}

	/// <summary>
	/// The paired machine. Client_Name and Machine_Name are filled in by
	/// SiteLinkClient.MergeClientDict; the timestamps are Unix milliseconds.
	/// </summary>
	public class PairingClientDict {
		public string UUID { get; set; }
		public string Name { get; set; }
		public string Client_Name { get; set; }
		public string Machine_Name { get; set; }
		public bool Connected { get; set; }
		public long Last_Connection_Up_TS { get; set; }
		public long Last_Connection_Down_TS { get; set; }
		public List<ClientConnection> Connections { get; set; }
		public ClientExternalIds External_Ids { get; set; }
	}

	public class ClientConnection {
		public string UUID { get; set; }
	}

	public class ClientExternalIds {
		/// <summary>
		/// MergeClientDict tries MAC_3DMC first, then Id_Pocket3D, against ClientInfo.Unique. If
		/// both are null, it just copies Name into Client_Name.
		/// </summary>
		public string MAC_3DMC { get; set; }
		public string Id_Pocket3D { get; set; }
	}

	public class PairRequest {

		public string UUID { get; set; }

		public Dictionary<String, String> Tags { get; set; }

		public PairingClientDict Client { get; set; }

		public DeskInfo Support_Desk {get; set;}

		public bool Pending_Unpair {get; set;}

		public string Status {get; set;}

		public long Unpair_Request_TS {get; set;}

		public long Pair_Request_TS {get; set;}
	}

	/// <summary>
	/// Embeds the original PairRequest next to the unpair request's own status and timestamps.
	/// </summary>
	public class UnpairRequestValue {
		public string UUID { get; set; }
		public string Status { get; set; }
		public PairRequest Pair_Request { get; set; }
		public long Unpair_Request_TS { get; set; }
		public long Update_TS { get; set; }
	}


    public class PairRequestApproval
    {
		public string UUID { get; set; }
		public string Status { get; set; }
		public PairingClientDict client { get; set; }

    }

    public class PairingRequestInfo
    {
		public List<PairRequest> Values { get; set; }
    }

    public class UnpairRequestInfo
    {
		public List<UnpairRequestValue> Values { get; set; }

    }
}
