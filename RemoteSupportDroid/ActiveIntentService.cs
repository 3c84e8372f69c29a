/*
 * Runs the app's background requests to the sign-in, team and remote-support back end, one queued
 * intent at a time, and answers each request with a broadcast. The request type is chosen by a
 * name read from the INTENT_KEY extra. Each branch reads its other inputs from string or boolean
 * extras, turning JSON strings back into objects, and awaits one call on AuthManager or a new
 * RemoteSupportManager. It then broadcasts a reply limited to this app's package, with results as
 * JSON extras. The download branches also merge every returned client into the shared
 * SiteLinkClient instance before replying, and any exception becomes a reply carrying ERROR_KEY.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SiteLinkPCL;
using Android.Util;
using static SiteLinkPCL.SiteLinkClient;
using static SiteLinkPCL.RemoteSupportManager;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteSupport.Droid
{
	/// <summary>
	/// Exported = false keeps components of other apps from starting the service, so requests come
	/// from inside this app.
	/// </summary>
	[Service(Exported = false)]
	[IntentFilter(new[] { "RemoteSupport.Droid.ActiveService" })]
	public class ActiveIntentService : IntentService
	{
		// Each name is MainActivity.INTENT_ACTION plus a suffix: if the prefix were "P", this one
		// would be "P.SSOAUTH". The same string selects the branch when sent in the INTENT_KEY
		// extra and is used again as the action of that branch's reply broadcast.
		public static string SSOAUTH = MainActivity.INTENT_ACTION + ".SSOAUTH";
		public static string AUTOAUTH = MainActivity.INTENT_ACTION + ".AUTOAUTH";
		public static string DOWNLOADSITES = MainActivity.INTENT_ACTION + ".DOWNLOADSITES";
		public static string DOWNLOADDESK = MainActivity.INTENT_ACTION + ".DOWNLOADDESK";
		public static string DOWNLOADPAIRING = MainActivity.INTENT_ACTION + ".DOWNLOADPAIRING";
		public static string DOWNLOADSUPPORTREQUEST = MainActivity.INTENT_ACTION + ".DOWNLOADSUPPORTREQUEST";
		public static string DOWNLOADPAIRREQUEST = MainActivity.INTENT_ACTION + ".DOWNLOADPAIRREQUEST";
		public static string DOWNLOADUNPAIRREQUEST = MainActivity.INTENT_ACTION + ".DOWNLOADUNPAIRREQUEST";
		public static string UNPAIRDEVICE = MainActivity.INTENT_ACTION + ".UNPAIRDEVICE";
		public static string UPDATETAGS = MainActivity.INTENT_ACTION + ".UPDATETAGS";
		public static string REMOTECONNECT = MainActivity.INTENT_ACTION + ".REMOTECONNECT";
		public static string REMOTECONFIG = MainActivity.INTENT_ACTION + ".REMOTECONFIG";
		public static string APPROVEPAIRING = MainActivity.INTENT_ACTION + ".APPROVEPAIRING";
		public static string APPROVEUNPAIRING = MainActivity.INTENT_ACTION + ".APPROVEUNPAIRING";
		public static string SUPPORTREQUESTUPDATE = MainActivity.INTENT_ACTION + ".SUPPORTREQUESTUPDATE";

		// Holds the fifteen action names above in declaration order; it is built from the static
		// fields, so those fields must be initialized first, which their textual order guarantees.
		public static string[] SupportedAction= new string[] {SSOAUTH,AUTOAUTH,DOWNLOADSITES,DOWNLOADDESK,DOWNLOADPAIRING,DOWNLOADSUPPORTREQUEST
		,DOWNLOADPAIRREQUEST,DOWNLOADUNPAIRREQUEST,UNPAIRDEVICE,UPDATETAGS,REMOTECONNECT,REMOTECONFIG,
		APPROVEPAIRING,APPROVEUNPAIRING,SUPPORTREQUESTUPDATE};

		// IntentService treats the work as finished when OnHandleIntent returns, so it waits for
		// the whole request, network calls included, before the next intent is handled.
		protected override void OnHandleIntent(Intent intent)
		{
			// IntentService calls this on its own worker thread, so blocking on the task here does
			// not stall the UI thread.
			HandleIntent(intent).Wait();
		}

		// Any exception from any branch, including a null or malformed JSON extra, is answered by
		// the catch below with the request's reply carrying ERROR_KEY and no result.
		async Task HandleIntent(Intent intent)
		{
			try {
				// The name is read from an extra, not from Intent.Action. A name that matches none
				// of the branches, null included, falls through them all, and no reply is
				// broadcast.
				string action = intent.GetStringExtra(MainActivity.INTENT_KEY);
				// The reply carries no payload, so a receiver reads the absence of ERROR_KEY as a
				// successful sign-in.
				if (action == SSOAUTH) {
					AuthManager auth = AuthManager.Instance();
					string auth_code = intent.GetStringExtra(MainActivity.CODE_KEY);
					AuthError error = await auth.GetAuthWithSSOCode(auth_code);
					// Every branch builds its reply the same way: the request's action, the
					// default category, and SetPackage so that only receivers in this app's own
					// package get the broadcast.
					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);

					if (error.Errored) {
						i.PutExtra(MainActivity.ERROR_KEY, error.Message);
					}
					SendBroadcast(i);
				} else if (action == AUTOAUTH) {
					AuthManager auth = AuthManager.Instance();
					string refreshToken = intent.GetStringExtra(MainActivity.CODE_KEY);

                    // The refresh token travels in CODE_KEY, the same extra that carries the SSO
                    // code.
                    AuthError error = await auth.RefreshSalesForceAndBackendToken(refreshToken);

					Intent i = new Intent();
					// The reply goes out under SSOAUTH rather than AUTOAUTH, so a receiver
					// listening for SSOAUTH gets the result of both sign-in paths.
					i.SetAction(SSOAUTH);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);

					if (error.Errored)
					{
						i.PutExtra(MainActivity.ERROR_KEY, error.Message);
					}
					SendBroadcast(i);
				} else if (action== DOWNLOADSITES) {
					string accountJSON = intent.GetStringExtra(MainActivity.ACCOUNT_KEY);
					// Deserializing a null string throws, which the outer catch answers; a JSON
					// "null" gives a null info and skips team selection.
					AccountInfo info = JsonConvert.DeserializeObject<AccountInfo>(accountJSON);

					// Stays null when info is null, and the success check below then fails, which
					// leaves the list empty.
					AuthError error = null;
					if (info != null) {
						error = await AuthManager.Instance().SelectTeam(info.Account_id);
					}

					// The list is always sent, with zero or one entry: one MainDesk site only when
					// team selection succeeded, otherwise an empty JSON array.
					IList<SL2SiteInfo> result = new List<SL2SiteInfo>();

					if (error != null && !error.Errored) {
						// For example, if SelectTeam succeeds for Account_id "a1" and Name "n",
						// the list holds one MainDesk site built from "a1" and "n".
						result.Add(new SL2SiteInfo(SiteLinkPCL.DeskType.MainDesk, info != null ? info.Account_id : "main_desk_no_uuid", info != null ? info.Name : "main_desk_no_acc_name"));
					}
					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					// SITELIST_KEY is set even when team selection failed, and then the reply has
					// no ERROR_KEY, so failure shows up to the receiver only as an empty list.
					i.PutExtra(MainActivity.SITELIST_KEY, JsonConvert.SerializeObject(result));
					SendBroadcast(i);
				} else if (action==DOWNLOADDESK) {
					// A new manager is made for each request, so no manager state carries over
					// from one intent to the next.
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					// SITECACHE_KEY carries an SL2SiteInfo as JSON. The same extra feeds every
					// branch below that works on a site.
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					DeskInfo desk = await rManager.GetDeskForSite(info);

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);

					// Desk and site are returned together or not at all. A null desk gives a reply
					// with neither extra and no ERROR_KEY.
					if (desk != null) {
						i.PutExtra(MainActivity.DESKCACHE_KEY, JsonConvert.SerializeObject(desk));
						// The site is serialized again from the parsed object, so the reply holds
						// only what SL2SiteInfo serializes, not the original string.
						i.PutExtra(MainActivity.SITECACHE_KEY, JsonConvert.SerializeObject(info));
					}

					SendBroadcast(i);
				} else if(action==DOWNLOADPAIRING) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					PairingInfo pairingInfo = await rManager.GetPairingForSite(info);
					// Stays null when the manager returns no pairing info, and the reply then
					// leaves out PAIRINGS_KEY.
					IList<PairingValue> pairings = null;
					if (pairingInfo != null) {
						pairings = pairingInfo.Values;
						// Each client is merged into the shared SiteLinkClient dictionary before
						// the broadcast, so a receiver looking up clients finds them already
						// present. A null Values throws here and the reply carries the error.
						foreach (PairingValue value in pairings) {
							SiteLinkClient.Instance().MergeClientDict(value.Client);
						}
					}

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (pairings != null) {
						i.PutExtra(MainActivity.PAIRINGS_KEY, JsonConvert.SerializeObject(pairings));
					}

					SendBroadcast(i);
				} else if (action == DOWNLOADSUPPORTREQUEST) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					SupportRequestInfo supportRequestInfo = await rManager.GetSupportRequestForSite(info);

					IList<SupportRequestValue> supportRequests = null;
					if (supportRequestInfo != null)
					{
						// A null Values throws in the loop below, and the reply then carries the
						// error in place of SUPPORTREQUEST_KEY.
						supportRequests = supportRequestInfo.Values;
                        foreach (SupportRequestValue value in supportRequests)
                        {
                            // Support requests carry their client under Pairing, so a value with a
                            // null Pairing throws and the reply carries the error.
                            SiteLinkClient.Instance().MergeClientDict(value.Pairing.Client);
                        }
                    }

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (supportRequests != null)
					{
						i.PutExtra(MainActivity.SUPPORTREQUEST_KEY, JsonConvert.SerializeObject(supportRequests));
					}

					SendBroadcast(i);
				} else if (action == DOWNLOADPAIRREQUEST) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					PairingRequestInfo pairRequestInfo = await rManager.GetPairRequestForSite(info);

					IList<PairRequest> pairRequests = null;
					if (pairRequestInfo != null)
					{
						// Pair requests carry their client directly, so each one is merged as it
						// is; a null Values throws and is answered with the error.
						pairRequests = pairRequestInfo.Values;
						foreach (PairRequest value in pairRequests)
						{
							SiteLinkClient.Instance().MergeClientDict(value.Client);
						}
					}

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (pairRequests != null)
					{
						i.PutExtra(MainActivity.PAIRREQUEST_KEY, JsonConvert.SerializeObject(pairRequests));
					}

					SendBroadcast(i);
				} else if (action == DOWNLOADUNPAIRREQUEST) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					UnpairRequestInfo unpairRequestInfo = await rManager.GetUnpairRequestForSite(info);

					IList<UnpairRequestValue> unpairRequests = null;
					if (unpairRequestInfo != null)
					{
						unpairRequests = unpairRequestInfo.Values;
						foreach (UnpairRequestValue value in unpairRequests)
						{
							// Unpair requests hold their client under Pair_Request, so a value
							// with a null Pair_Request throws and the merge stops partway. Clients
							// merged before that point stay in the shared dictionary.
							SiteLinkClient.Instance().MergeClientDict(value.Pair_Request.Client);
						}
					}

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (unpairRequests != null)
					{
						i.PutExtra(MainActivity.UNPAIRREQUEST_KEY, JsonConvert.SerializeObject(unpairRequests));
					}

					SendBroadcast(i);
				} else if (action == UNPAIRDEVICE) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					// Under this action PAIRINGS_KEY holds one PairingValue as JSON, not the list
					// that the DOWNLOADPAIRING reply puts under the same key.
					string valJson = intent.GetStringExtra(MainActivity.PAIRINGS_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					PairingValue value = JsonConvert.DeserializeObject<PairingValue>(valJson);
					// Only the pairing's UUID is sent; the other fields of the parsed value are
					// not used.
					PairRequestApproval approval = await rManager.DeletePairing(value.UUID,info);

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (approval != null) {
						i.PutExtra(MainActivity.APPROVAL_KEY, JsonConvert.SerializeObject(approval));
					}

					SendBroadcast(i);
				} else if (action == UPDATETAGS) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string tags = intent.GetStringExtra(MainActivity.TAG_KEY);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					// TAG_KEY must be a flat JSON object of strings: {"a":"b"} gives one entry, a
					// missing extra throws, and the reply then carries the error.
					var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(tags);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);

					PairRequestApproval approval = await rManager.PairingTagsUpdate(uuid, values, info);
					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (approval != null)
					{
						i.PutExtra(MainActivity.APPROVAL_KEY, JsonConvert.SerializeObject(approval));
					}

					SendBroadcast(i);
				} else if (action == REMOTECONNECT) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					string facility = intent.GetStringExtra(MainActivity.FACILITY_KEY);
					// Missing GX55_KEY is read as false.
					bool isGX55 = intent.GetBooleanExtra(MainActivity.GX55_KEY, false);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);

					// A null URL gives a reply without REMOTE_URL_KEY and without ERROR_KEY.
					string url = await rManager.RequestFacility(uuid, facility, info, isGX55);
					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (url != null)
					{
						i.PutExtra(MainActivity.REMOTE_URL_KEY, url);
					}

					SendBroadcast(i);
				} else if (action == REMOTECONFIG) {
					RemoteSupportManager rManager = new RemoteSupportManager();
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);

					// Unlike REMOTECONNECT, this takes no facility or flag, but its result goes
					// under the same REMOTE_URL_KEY.
					string url = await rManager.RequestProxyFacility(uuid, info);
					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (url != null)
					{
						i.PutExtra(MainActivity.REMOTE_URL_KEY, url);
					}

					SendBroadcast(i);
				} else if (action == APPROVEPAIRING) {
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					// A missing APPROVE_KEY is passed on as false.
					bool approve = intent.GetBooleanExtra(MainActivity.APPROVE_KEY, false);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					RemoteSupportManager rManager = new RemoteSupportManager();
					// Pair approval reuses ApproveUnpairRequest; only PairType.SL_Pairing sets it
					// apart from the unpairing branch.
					PairRequestApproval approval = await rManager.ApproveUnpairRequest(PairType.SL_Pairing, approve, info, uuid);

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (approval != null)
					{
						i.PutExtra(MainActivity.APPROVAL_KEY, JsonConvert.SerializeObject(approval));
					}

					SendBroadcast(i);
				} else if (action == APPROVEUNPAIRING) {
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					bool approve = intent.GetBooleanExtra(MainActivity.APPROVE_KEY, false);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					RemoteSupportManager rManager = new RemoteSupportManager();
					// The same call as pair approval, but with PairType.SL_Unpairing.
					PairRequestApproval approval = await rManager.ApproveUnpairRequest(PairType.SL_Unpairing, approve, info, uuid);

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (approval != null)
					{
						i.PutExtra(MainActivity.APPROVAL_KEY, JsonConvert.SerializeObject(approval));
					}

					SendBroadcast(i);
				} else if (action == SUPPORTREQUESTUPDATE) {
					string site = intent.GetStringExtra(MainActivity.SITECACHE_KEY);
					string request = intent.GetStringExtra(MainActivity.SUPPORTREQUESTUPDATE_KEY);
					SL2SiteInfo info = JsonConvert.DeserializeObject<SL2SiteInfo>(site);
					string uuid = intent.GetStringExtra(MainActivity.UUID_KEY);
					// SUPPORTREQUESTUPDATE_KEY carries a SupportRequestUpdateInfo as JSON; a
					// missing extra throws and is answered with the error.
					SupportRequestUpdateInfo update = JsonConvert.DeserializeObject<SupportRequestUpdateInfo>(request);
					RemoteSupportManager rManager = new RemoteSupportManager();
					PairRequestApproval approval = await rManager.SupportRequestSendUpdate(uuid,update, info);

					Intent i = new Intent();
					i.SetAction(action);
					i.AddCategory(Intent.CategoryDefault);
					i.SetPackage(PackageName);
					if (approval != null)
					{
						i.PutExtra(MainActivity.APPROVAL_KEY, JsonConvert.SerializeObject(approval));
						// The UUID is echoed only together with an approval, so the receiver can
						// tell which support request the result belongs to.
						i.PutExtra(MainActivity.UUID_KEY, uuid);
					}

					SendBroadcast(i);
				}
			} catch (Exception e) {
				// The action is read again because the try block's local is out of scope here.
				// AUTOAUTH is mapped to SSOAUTH to match its success reply. A new intent is built,
				// so any extras a branch had set before failing are not sent, while client merges
				// already done stay in effect.
				string action = intent.GetStringExtra(MainActivity.INTENT_KEY);
				Intent i = new Intent();
				i.SetAction(action == AUTOAUTH ? SSOAUTH : action);
				i.AddCategory(Intent.CategoryDefault);
				i.SetPackage(PackageName);
				i.PutExtra(MainActivity.ERROR_KEY, e.Message);
				SendBroadcast(i);
            }
		}
	}
}
