/*
 * Maps support request statuses between the enum and the upper-case strings sent and received as
 * JSON. SupportRequestUpdateInfo is the body of a status update. SupportRequestInfo, with its
 * SupportRequestValue entries, is the list read back for a desk, and each entry carries its
 * pairing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
    public enum SupportRequestStatus
    {
        SL_REQ_OPEN,
        SL_REQ_PROGRESSING,
        SL_REQ_RESOLVED,
        SL_REQ_DECLINED
    };


    public class SupportRequestUpdateInfo
    {

        /// <summary>
        /// Each of the four named values maps to its upper-case word. A value outside them, cast
        /// from an int, leaves Status null.
        /// </summary>
        public SupportRequestUpdateInfo(SupportRequestStatus eStatus, string message)
        {
            if (eStatus == SupportRequestStatus.SL_REQ_OPEN)
            {
                Status = "OPEN";
            }
            else if (eStatus == SupportRequestStatus.SL_REQ_PROGRESSING)
            {
                Status = "PROGRESSING";
            }
            else if (eStatus == SupportRequestStatus.SL_REQ_RESOLVED)
            {
                Status = "RESOLVED";
            }
            else if (eStatus == SupportRequestStatus.SL_REQ_DECLINED)
            {
                Status = "DECLINED";
            }
            Message = message;
        }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }


        /// <summary>
        /// Matching is exact and case-sensitive. Any other text, including null, "resolved" or
        /// "CLOSED", falls back to SL_REQ_OPEN.
        /// </summary>
        public static SupportRequestStatus StringToStatusEnum(string status)
        {
            SupportRequestStatus returnStatus = SupportRequestStatus.SL_REQ_OPEN;

            if (status == "OPEN")
            {
                returnStatus = SupportRequestStatus.SL_REQ_OPEN;
            }
            else if (status == "PROGRESSING")
            {
                returnStatus = SupportRequestStatus.SL_REQ_PROGRESSING;
            }
            else if (status == "RESOLVED")
            {
                returnStatus = SupportRequestStatus.SL_REQ_RESOLVED;
            }
            else if (status == "DECLINED")
            {
                returnStatus = SupportRequestStatus.SL_REQ_DECLINED;
            }

            return returnStatus;
        }

    }

    public class SupportRequestValue
    {

        public string UUID { get; set; }

        public string Status { get; set; }

        public string Priority { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The four date fields stay as strings, and nothing here parses them.
        /// </summary>
        public string Create_Date { get; set; }

        public string Update_Date { get; set; }

        public string Start_Date { get; set; }

        public string End_Date { get; set; }

        /// <summary>
        /// Same shape as a pairing page entry, so MergeClientDict can fill its Client.
        /// </summary>
        public PairingValue Pairing { get; set; }

    }

    public class SupportRequestInfo
    {

        public List<SupportRequestValue> Values { get; set; }

    }
}
