/*
 * Shapes for site listings and support sessions. RemoteSupportManager posts a
 * SupportSessionRequestInfo and reads back a SupportSessionInfo, whose UUID and Secret later build
 * the facility URL. It then polls FacilityInfo until the Status settles.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
    public class SitesCollection{

        public SitesCollection(){

        }

        /// <summary>
        /// The list sits under the JSON key sites.
        /// </summary>
        [JsonProperty("sites")]
        public List<SiteInfo> SiteList {get; set;}

    }
    public class SiteInfo : SiteLinkInfo
    {

        public SiteInfo()
        {
        }

        public string Name{ get; set; }

        public string UUID{ get; set;}

        public bool IsActive { get; set; }

        public bool IsMainDesk = false;

        public int Organisation_Id { get; set; }

        [JsonProperty("link")]
        public List<RelLinkPair> RelLinks { get; set; }

        public string AccountUUID;
       
    }

    /// <summary>
    /// Reply to POST /v1/support_sessions. Secret keys the HMAC in PollSupportSession and is
    /// base64-encoded together with UUID in PollProxySession.
    /// </summary>
    public class SupportSessionInfo
    {

        [JsonProperty("uuid")]
        public string UUID{ get; set;}

        [JsonProperty("secret")]
        public string Secret{ get; set;}

         [JsonProperty("client_uuid")]
        public string ClientUUID{ get; set;}

         [JsonProperty("support_desk_uuid")]
        public string SupportDeskUUID{ get; set;}

        public SupportSessionInfo()
        {
        }

    }

    /// <summary>
    /// Body of POST /v1/support_sessions; SupportDeskUUID is set from the lease UUID, lower-cased.
    /// </summary>
    public class SupportSessionRequestInfo
    {

        [JsonProperty("message")]
        public string Message{ get; set;}

        [JsonProperty("facility")]
        public string Facility{ get; set;}

        [JsonProperty("connection_uuid")]
        public string ConnectionUUID{ get; set;}

         [JsonProperty("support_desk_uuid")]
        public string SupportDeskUUID{ get; set;}

        public SupportSessionRequestInfo()
        {
        }

    }
    /// <summary>
    /// Link of a site or client; no member is read.
    /// </summary>
    public class RelLinkPair
    {
    }

    /// <summary>
    /// Status of a support session: PENDING, ACCEPTED or REFUSED, with the facility's URL once
    /// accepted.
    /// </summary>
    public class FacilityInfo
    {
        public string Status { get; set; }
        public FacilityDataInfo Facility_Data { get; set; }
    }

    public class FacilityDataInfo
    {
        /// <summary>
        /// Base address that the poll methods extend with ?authorization= or /?authorization=.
        /// </summary>
        public string URL { get; set; }
    }
}
