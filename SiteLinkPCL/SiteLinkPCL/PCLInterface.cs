/*
 * Plain data holders for account details, authentication results, tokens and site descriptions.
 * SiteLinkInfo and SL2SiteInfo report their version through the virtual SLVersion. Callers can
 * therefore branch on the returned value instead of on the runtime type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using PortableRest;
using PCLCrypto;

namespace SiteLinkPCL
{
    public class AccountInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Account_id { get; set; }
        public string Organisation_url { get; set; }
        public string Organisation_name { get; set; }
    }

    /// <summary>
    /// The flag and the message are set together in the constructor and are read-only afterwards.
    /// </summary>
    public class AuthError
    {
        public readonly string Message;
        public readonly bool Errored;
        public AuthError(bool error, string message)
        {
            this.Errored = error;
            this.Message = message;
        }
    }

    public class SiteLinkInfo
    {
        public virtual SitelinkVersion SLVersion()
        {
            return SitelinkVersion.Sitelink1;
        }
    }

    public class SL2SiteInfo : SiteLinkInfo
    {
        public DeskType Type;
        public string SiteIdentifier;
        public string SiteName;

        /// <summary>
        /// The ID argument is stored as SiteIdentifier.
        /// </summary>
        public SL2SiteInfo(DeskType type, string ID, string siteName)
        {
            Type = type;
            SiteIdentifier = ID;
            SiteName = siteName;
        }

        public override SitelinkVersion SLVersion()
        {
            return SitelinkVersion.Sitelink2;
        }
    }

    public class AuthManagerInfo
    {
        public string username { get; set; }
        public string password { get; set; }
        public string accesstoken { get; set; }
        public long expiry { get; set; }
    }

    /// <summary>
    /// Holds the SSToken and BEToken alongside the team list, the current team ID and the site ID.
    /// Only the two tokens are properties, and the rest are plain fields.
    /// </summary>
    public class AuthManagerInfoSL2
    {
        public SalesForceToken SSToken { get; set; }
        public AccessTokenInfo BEToken { get; set; }
        public string CurrentTeamID;
        public IList<TeamInfo> Teams;
        public string SiteID;
    }
}
