using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{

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

	public class UnpairRequestValue {
		public string UUID { get; set; }
		public string Status { get; set; }
		public PairRequest Pair_Request { get; set; }
		public long Unpair_Request_TS { get; set; }
		public long Update_TS { get; set; }
	}


    /// <summary>
    /// Response type shared by approve, delete, support request update and tag update.
    /// </summary>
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
