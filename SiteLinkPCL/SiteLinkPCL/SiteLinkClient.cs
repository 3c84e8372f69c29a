/*
 * Holds the app's process-wide session state in one lazily created SiteLinkClient. That state is
 * the current UserInfo, which round-trips through JSON, the account name, a map of known clients
 * keyed by their Unique value, and a site-changed event. Callers load the client list with
 * UpdateClientList before MergeClientDict, which copies names from that map into pairing clients
 * by external id. SiteSelectionChanged records the chosen site and the current refresh token, then
 * notifies subscribers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public enum DeskType { MainDesk, SiteDesk }

	public class SLMetaData
	{
		public string Display { get; set; }
		public string Key { get; set; }
	}
	public class DeskInfo
	{
		public string UUID { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public Dictionary<string, string> Tags { get; set; }
		/// <summary>
		/// Each entry pairs a Display label with a Key.
		/// </summary>
		public List<SLMetaData> Pairing_Tag_Metadata{ get; set; }
		public List<SLMetaData> Support_Desk_Tag_Metadata{ get; set; }
		public string Status { get; set; }
		public string Type { get; set; }
		public int Pairing_Count { get; set; }
		public int Pair_Request_Count { get; set; }
	}

	public sealed class SiteLinkClient
    {
        private static readonly object _lockObj = new object();

        private static volatile SiteLinkClient _instance;
		private UserInfo User;
		private string AccountName;

		public delegate void UpdateSiteHandler(SL2SiteInfo site, DeskInfo desk);
		public event UpdateSiteHandler DidUpdateSite;
		public void ClearUpdateSiteHandlers() {
			this.DidUpdateSite = null;
		}

		/// <summary>
		/// Filled only by UpdateClientList and read only by MergeClientDict.
		/// </summary>
		private IDictionary<string, ClientInfo> ClientMap;

		/// <summary>
		/// Updates pairingClient in place; a null pairingClient is ignored. With no external ids,
		/// or none of them found in the map, Client_Name falls back to Name and Machine_Name is
		/// left as it was. For example, if MAC_3DMC x is absent from the map but Id_Pocket3D y is
		/// present, Client_Name and Machine_Name come from y's entry.
		/// </summary>
		public void MergeClientDict(PairingClientDict pairingClient) {
			if (pairingClient == null) { return; }

			string smrtTablet = pairingClient.External_Ids == null ? null : pairingClient.External_Ids.MAC_3DMC;
			string smrtPhone = pairingClient.External_Ids == null ? null : pairingClient.External_Ids.Id_Pocket3D;

			if (smrtTablet == null && smrtPhone == null) { 
				pairingClient.Client_Name = pairingClient.Name;
				return; 
			}
				
			ClientInfo info;
			// First try tablet uuid, then phone uuid
			if ((smrtTablet != null && ClientMap.TryGetValue(smrtTablet, out info)) || (smrtPhone != null && ClientMap.TryGetValue(smrtPhone, out info))) {
				pairingClient.Client_Name = info.Name;
				pairingClient.Machine_Name = info.Machine_Name;
			} else {
				
				pairingClient.Client_Name = pairingClient.Name;
			}
		}

		/// <summary>
		/// Replaces the whole map. A repeated Unique keeps the last client with that value. A null
		/// Unique throws after the map has already been cleared.
		/// </summary>
		public void UpdateClientList(IList<ClientInfo> clientList) {
			ClientMap.Clear();
			foreach(ClientInfo client in clientList) {
				ClientMap[client.Unique] = client;
			}
		}

		public void SetAccountName(string name) {
            AccountName = name;
        }

        public string GetAccountName() {
            return AccountName;
        }

		public string GetUserJSON()
		{
			return User.ToJSON ();
		}

		public void SetUserFromJSON(string JSON)
		{
			User = UserInfo.FromJSON (JSON);
		}

		private SiteLinkClient()
		{
			this.User = new UserInfo ();
			ClientMap = new Dictionary<string, ClientInfo> ();
		}

		// thread-safe singleton instance getter
		public static SiteLinkClient Instance()
		{
            // The volatile field and the second check under the lock stop two threads that both
            // saw null from each creating an instance.
            if (_instance == null)
			{
				lock (_lockObj)
				{
					if (_instance == null)
					{
						_instance = new SiteLinkClient();
					}
				}
			}

			return _instance;

		}


        public void AccountSelected(string accountUUID)
        {
            User.AccountUUID = accountUUID;

        }

		/// <summary>
		/// A null site keeps the stored site and token but still raises DidUpdateSite with null.
		/// The refresh token is copied only while AuthManager holds a bearer token.
		/// </summary>
		public void SiteSelectionChanged(SL2SiteInfo site, DeskInfo desk)
        {
			if (site != null) {
				this.User.SiteUUID = site.SiteIdentifier;
				if (AuthManager.Instance ().SSBearerToken != null) {
					this.User.RefreshToken = AuthManager.Instance ().SSBearerToken.Refresh_Token;
				}
			}

			if(DidUpdateSite != null) {
				DidUpdateSite (site, desk);
			}
        }
			
	}

	public class UserInfo
	{
		public UserInfo()
		{
		}

		public string AccountUUID { get; set; }
		public string SiteUUID { get; set; }
		public string RefreshToken { get; set; }

		public string ToJSON()
		{
			return JsonConvert.SerializeObject (this);
		}

		public static UserInfo FromJSON(string JSON)
		{
			return JsonConvert.DeserializeObject<UserInfo> (JSON);
		}
	}
}
