/*
 * Calls the support-desk REST service on behalf of a site. Each public method first gets a
 * credential lease for the site from AuthManager. It then builds a request signed with that lease
 * through GenerateSelvatroOneURLRequest and runs it on the one RestClient this instance owns.
 * Desk-scoped paths use the lease's UUID, lower-cased, as the desk id. GetPairingForSite keeps
 * fetching pages until a page comes back short. The two facility requests open a support session
 * and poll it until it settles, then turn the session's UUID and secret into an access URL. Every
 * public method catches all exceptions and returns null, so null can mean a network error, an
 * unreadable reply or, for the facility calls, a refusal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using PortableRest;


namespace SiteLinkPCL
{

    public class RemoteSupportManager
    {

		private PortableRest.RestClient Client;

		public RemoteSupportManager()
        {

			Client = new PortableRest.RestClient();
			// Every request sent by this manager carries this User-Agent value.
			Client.SetUserAgent<RestClient>("IOS_USER");
        }

        /// <summary>
        /// Every public method starts here, so each call asks AuthManager for a lease for the given
        /// site. An exception from GetLease lands in the caller's catch, and the caller returns
        /// null.
        /// </summary>
        private async Task<ICredential> GetCredential(SL2SiteInfo site)
        {
            return await AuthManager.Instance().GetLease(site);
        }

		/// <summary>
		/// Picks the collection that ApproveUnpairRequest posts to: pair_requests or
		/// unpair_requests.
		/// </summary>
		public enum PairType {SL_Pairing, SL_Unpairing};

		/// <summary>
		/// Builds a signed request. The signing text is the credential JSON, the verb, the path,
		/// the bare query and the date. It is signed with HMAC-SHA1 under the lease secret, and the
		/// Authorization header carries "Bearer" followed by the base64 credential JSON, a dot and
		/// the hex MAC. For example, a GET of /v1/support_desks/&lt;desk&gt; with no query signs
		/// the JSON, then GET, then the path, then an empty line, then "Date: " with the date, then
		/// a blank line.
		/// </summary>
		private RestRequest GenerateSelvatroOneURLRequest(ICredential lease, string URL, string method="GET", string queryParam="")
		{
			string Date = SelvatroOneHelper.CurrentRFC1123Date();
			// The signed date is the same value as the Date header.
			string SignatureStr = SelvatroOneHelper.GenerateSelvatroOneSignature(lease.GetCredentialJSON(), method, URL, queryParam, Date, null);
			// Keyed by the lease secret; the result is 40 lowercase hex characters.
			string STRhash = SelvatroOneHelper.HMACSHA1ForString(SignatureStr, lease.GetSecret());
			string auth = SelvatroOneHelper.GenerateAuthHeaderWithCredential64(SelvatroOneHelper.EncodeBase64(lease.GetCredentialJSON()), STRhash);

			// The signing text already used the query without the "?", but the URL needs it. An
			// empty query adds nothing, so the URL is then just host plus path.
			if (queryParam.Length > 0)
			{
				// re-add ?
				queryParam = "?" + queryParam;
			}

			// For example, the directory host, then /v1/support_desks/<desk>/pairings, then
			// ?first_index=100.
			var request = new RestRequest (string.Format ("{0}{1}{2}", lease.DirectoryHost (), URL, queryParam));
			request.AddHeader("Authorization", auth);
			request.AddHeader("Date", Date);

			// The verb match ignores case, but the signing text above used method exactly as
			// passed. POST and PUT also get a JSON content type for bodies added later with
			// AddParameter. Any other verb, including the default GET, leaves request.Method as
			// the RestRequest constructor set it.
			if (method.ToUpper() == "POST")
			{
				request.Method = System.Net.Http.HttpMethod.Post;
				request.ContentType = ContentTypes.Json;
			}
			else if (method.ToUpper() == "PUT")
			{
				request.Method = System.Net.Http.HttpMethod.Put;
				request.ContentType = ContentTypes.Json;
			}
			else if (method.ToUpper() == "DELETE")
			{
				request.Method = System.Net.Http.HttpMethod.Delete;
			}

			return request;

		}

		/// <summary>
		/// type picks pair_requests or unpair_requests, and approval picks approve or deny. For
		/// example, SL_Unpairing with false posts with no body to
		/// /v1/unpair_requests/&lt;lower-cased uuid&gt;/deny. A null pairingUUID throws at ToLower,
		/// and the method returns null.
		/// </summary>
		public async Task<PairRequestApproval> ApproveUnpairRequest(PairType type, bool approval, SL2SiteInfo site, string pairingUUID)
		{
            try
            {
                ICredential lease = await GetCredential(site);

                string pairingType = type == PairType.SL_Pairing ? "pair_requests" : "unpair_requests";
                string approve = approval ? "approve" : "deny";

                string URL = string.Format("/v1/{0}/{1}/{2}", pairingType, pairingUUID.ToLower(), approve);

                var request = GenerateSelvatroOneURLRequest(lease, URL, "POST");
                return await Client.ExecuteAsync<PairRequestApproval>(request);

            }
            catch (Exception) { }

            return null;

		}

        /// <summary>
        /// Sends DELETE /v1/pairings/&lt;uuid&gt; with pairingUUID used as given, and reads the
        /// reply as PairRequestApproval.
        /// </summary>
        public async Task<PairRequestApproval> DeletePairing(string pairingUUID, SL2SiteInfo site)
        {
            try
            {
                ICredential lease = await GetCredential(site);
                string URL = string.Format("/v1/pairings/{0}", pairingUUID);
                var request = GenerateSelvatroOneURLRequest(lease, URL, "DELETE");
                return await Client.ExecuteAsync<PairRequestApproval>(request);

            }
            catch (Exception){}

            return null;
        }

		/// <summary>
		/// Lists unpair requests addressed to the desk whose id is the lease UUID.
		/// </summary>
		public async Task<UnpairRequestInfo> GetUnpairRequestForSite(SL2SiteInfo site)
		{

            try
            {
                ICredential lease = await GetCredential(site);

                string URL = string.Format ("/v1/support_desks/{0}/unpair_requests", lease.UUID().ToLower());
                var request = GenerateSelvatroOneURLRequest(lease, URL);
                return await Client.ExecuteAsync<UnpairRequestInfo>(request);
            }
            catch (Exception){}

            return null;
		}

		/// <summary>
		/// Lists pending pair requests for the desk whose id is the lease UUID.
		/// </summary>
		public async Task<PairingRequestInfo> GetPairRequestForSite(SL2SiteInfo site)
		{
            try
            {
                ICredential lease = await GetCredential(site);

                string URL = string.Format ("/v1/support_desks/{0}/pair_requests", lease.UUID().ToLower());

                var request = GenerateSelvatroOneURLRequest(lease, URL);
                return await Client.ExecuteAsync<PairingRequestInfo>(request);
            }
            catch (Exception){}

            return null;
		}

		/// <summary>
		/// Sends PUT /v1/support_requests/&lt;uuid&gt; with the update object as the JSON body. Its
		/// JsonProperty names give the keys status and message, for example status RESOLVED for
		/// SL_REQ_RESOLVED.
		/// </summary>
		public async Task<PairRequestApproval> SupportRequestSendUpdate(string supportRequestUUID, SupportRequestUpdateInfo supportRequestUpdate, SL2SiteInfo site)
		{
            try
            {


                ICredential lease = await GetCredential(site);

				string URL = string.Format("/v1/support_requests/{0}", supportRequestUUID);

				var request = GenerateSelvatroOneURLRequest(lease, URL, "PUT");
                // Support Request Status Update
                request.AddParameter(supportRequestUpdate);

                return await Client.ExecuteAsync<PairRequestApproval>(request);
            }
            catch (Exception){}
            return null;
		}

		/// <summary>
		/// Sends a PUT to the same /v1/pairings/&lt;uuid&gt; path that DeletePairing deletes, with
		/// the tags dictionary itself as the JSON body.
		/// </summary>
		public async Task<PairRequestApproval> PairingTagsUpdate(string pairingUUID, Dictionary<string, string> tags, SL2SiteInfo site)
		{
            try
            {


                ICredential lease = await GetCredential(site);

				string URL = string.Format("/v1/pairings/{0}", pairingUUID);

                var request = GenerateSelvatroOneURLRequest(lease, URL, "PUT");
                request.AddParameter(tags);
                return await Client.ExecuteAsync<PairRequestApproval>(request);
            }
            catch (Exception){}
            return null;
		}

        /// <summary>
        /// Reads the support requests for the lease's desk; each value carries its pairing.
        /// </summary>
        public async Task<SupportRequestInfo> GetSupportRequestForSite(SL2SiteInfo site)
        {

            try
            {
                ICredential lease = await GetCredential(site);

                string URL = string.Format ("/v1/support_desks/{0}/support_requests", lease.UUID().ToLower());
                var request = GenerateSelvatroOneURLRequest(lease, URL);
                return await Client.ExecuteAsync<SupportRequestInfo>(request);
            }
            catch (Exception){}

            return null;
        }

		/// <summary>
		/// Reads the lease's own desk record, including its tag metadata and pairing counts.
		/// </summary>
		public async Task<DeskInfo> GetDeskForSite(SL2SiteInfo site)
		{

            try
            {
                ICredential lease = await GetCredential(site);
                string URL = string.Format ("/v1/support_desks/{0}", lease.UUID().ToLower());
                var request = GenerateSelvatroOneURLRequest(lease, URL);
                return await Client.ExecuteAsync<DeskInfo>(request);
            }
            catch (Exception){}

            return null;
		}

		/// <summary>
		/// Fetches the first page with no query. While the last page was full, it asks again
		/// starting at next_index, appends each new page's Values to the first result and copies
		/// the new page's indices.
		/// </summary>
		public async Task<PairingInfo> GetPairingForSite(SL2SiteInfo site) {
            try
            {


				ICredential lease = await GetCredential(site);

				string pairingURL = string.Format("/v1/support_desks/{0}/pairings", lease.UUID().ToLower());
                var request = GenerateSelvatroOneURLRequest(lease, pairingURL);
                PairingInfo results = await Client.ExecuteAsync<PairingInfo>(request);

                // Run more queries to get remaining items from sites that have lots of pairings
                if (results != null)
                {
                    // Example: first_index 0, next_index 100 and returned_size 100 give 100 ==
                    // 100, so a GET with first_index=100 follows. A reply with 100, 140 and 100
                    // gives 40 ≠ 100, which ends the loop.
                    while (results.next_index - results.first_index == results.returned_size)
                    {
                        // query again
                        string queryParam = string.Format("first_index={0}", results.next_index);
                        var req = GenerateSelvatroOneURLRequest(lease, pairingURL, "GET", queryParam);
                        PairingInfo moreResults = await Client.ExecuteAsync<PairingInfo>(req);

                        // A null page ends the loop and returns what has been gathered so far. An
                        // exception on any page, such as a null Values list in AddRange, instead
                        // discards every page and returns null.
                        if (moreResults == null)
                        {
                            break;
                        }

                        // add them
                        results.Values.AddRange(moreResults.Values);
                        // The indices must come from the new page. Otherwise the loop test would
                        // keep seeing the first full page and repeat the same request.
                        results.next_index = moreResults.next_index;
                        results.first_index = moreResults.first_index;
                        results.returned_size = moreResults.returned_size;

                    }
                }

                return results;
            }
            catch (Exception){}
            return null;
		}
			
        /// <summary>
        /// Opens an httpproxy support session on this desk for the given connection, then polls it.
        /// The result is the proxy URL, or null if the session is refused or any step fails.
        /// </summary>
        public async Task<string> RequestProxyFacility(string connectionUUID, SL2SiteInfo site)
        {
            try
            {
				ICredential lease = await GetCredential(site);

				// POST /v1/support_sessions HTTP/1.1
				string URL = "/v1/support_sessions";

                var SupportSessionRequest = new SupportSessionRequestInfo();
                SupportSessionRequest.Message = "Remote Configure from Sitelink App";
                SupportSessionRequest.Facility = "httpproxy";
                SupportSessionRequest.ConnectionUUID = connectionUUID;
                SupportSessionRequest.SupportDeskUUID = lease.UUID().ToLower();


				var request = GenerateSelvatroOneURLRequest(lease, URL, "POST");
                request.AddParameter(SupportSessionRequest);

                // Only the UUID and Secret of this reply are used afterwards. A null reply makes
                // the poll throw and return null.
                SupportSessionInfo result = await Client.ExecuteAsync<SupportSessionInfo>(request);

                return await PollProxySession(result, lease);
            }
            catch (Exception){}

            return null;
        }



        /// <summary>
        /// Works like RequestProxyFacility but uses the caller's facility string. The facility and
        /// GX55 are passed on to shape the viewer link.
        /// </summary>
        public async Task<string> RequestFacility(string connectionUUID, string facility, SL2SiteInfo site, bool GX55 = false)
        {
            try
            {
				ICredential lease = await GetCredential(site);

				// POST /v1/support_sessions HTTP/1.1
				string URL = "/v1/support_sessions";

				string controlMode = facility;

                var SupportSessionRequest = new SupportSessionRequestInfo();
                SupportSessionRequest.Message = "Mobile app would like to connect to your machine";
                SupportSessionRequest.Facility = controlMode;
                SupportSessionRequest.ConnectionUUID = connectionUUID;
                SupportSessionRequest.SupportDeskUUID = lease.UUID().ToLower();


				var request = GenerateSelvatroOneURLRequest(lease, URL, "POST");
                request.AddParameter(SupportSessionRequest);

                SupportSessionInfo result = await Client.ExecuteAsync<SupportSessionInfo>(request);

                return await PollSupportSession(result, lease, GX55, controlMode);
            }
            catch (Exception){}

            return null;
        }

        /// <summary>
        /// Reads the session status with a GET. ACCEPTED builds a viewer link and REFUSED returns
        /// null. Any other status, such as PENDING, repeats the whole method at once by recursion,
        /// and each repeat builds a freshly dated and freshly signed request.
        /// </summary>
        private async Task<string> PollSupportSession(SupportSessionInfo support_session_info, ICredential cred, bool GX55, string controlMode)
        {

            try
            {
				// GET /v1/support_sessions/43b07188-2f3d-11e3-8ceb-ed773076af35
				string URL = string.Format ("/v1/support_sessions/{0}", support_session_info.UUID);
				string parameters = ""; 

				var request = GenerateSelvatroOneURLRequest(cred, URL, "GET", parameters);

                // The 10-second limit applies to each poll, not to the whole wait. A timeout
                // cancels the await, which throws into the catch and returns null.
                var cts = new CancellationTokenSource(new TimeSpan(0,0,10));
                FacilityInfo results = await Client.ExecuteAsync<FacilityInfo>(request, cts.Token);
                cts.Dispose();

                // A null reply or a null Status throws here, and the method returns null.
                if (results.Status.Equals("ACCEPTED"))
                {

                    string uuid = support_session_info.UUID;
                    string secret = support_session_info.Secret;
                    // Doubled braces are literal braces in string.Format, so a uuid of abc gives
                    // {"uuid":"abc","algorithm":"HmacSHA1"}.
                    string routeMSGfmt = "{{\"uuid\":\"{0}\",\"algorithm\":\"HmacSHA1\"}}";
                    string routeMSG = string.Format(routeMSGfmt, uuid);
                    string routeHMAC = SelvatroOneHelper.HMACSHA1ForString(routeMSG, secret);
                    string route64 = SelvatroOneHelper.EncodeBase64(routeMSG);

                    // Same base64, dot, hex shape as the Authorization header, without "Bearer",
                    // and signed with the session secret instead of the lease secret.
                    string authorization = string.Format("{0}.{1}", route64, routeHMAC);


                    string vncURLfmt = "{0}?authorization={1}";
                    string vncURLstring = string.Format(vncURLfmt, results.Facility_Data.URL, authorization);

                    // GX55 true shows the keypad and turns true_color off; false does the reverse.
                    string toprakURLfmt = "https://viewer.example/novnc/?uri={0}&view_only={1}&show_keypad=" + (GX55 ? "true" : "false") + "&true_color=" + (!GX55 ? "true" : "false") + "&scale=auto";
                    // The VNC URL is URL-encoded whole so that its own ?authorization= stays
                    // inside the uri value. view_only is true only when the facility is exactly
                    // vnc.view.
                    string toprakURLstring = string.Format(toprakURLfmt, WebUtility.UrlEncode(vncURLstring), (controlMode == "vnc.view" ? "true" : "false"));

                    return toprakURLstring;
                }
                else if (results.Status.Equals("REFUSED"))
                {
                    return null;
                }
                else
                {
                    // Call it again
                    return await PollSupportSession(support_session_info, cred, GX55, controlMode);
                }

            }
            catch (Exception){}

            return null;
        }

        /// <summary>
        /// Polls the same way as PollSupportSession. On ACCEPTED, the authorization is plain base64
        /// of uuid:secret with no HMAC, for example uuid a and secret b encode the text a:b.
        /// </summary>
        private async Task<string> PollProxySession(SupportSessionInfo support_session_info, ICredential cred)
        {

            try
            {
				// GET /v1/support_sessions/43b07188-2f3d-11e3-8ceb-ed773076af35
				string URL = string.Format ("/v1/support_sessions/{0}", support_session_info.UUID);
				string parameters = ""; 

				var request = GenerateSelvatroOneURLRequest(cred, URL, "GET", parameters);

                var cts = new CancellationTokenSource(new TimeSpan(0,0,10));
                FacilityInfo results = await Client.ExecuteAsync<FacilityInfo>(request, cts.Token);
                cts.Dispose();

                if (results.Status.Equals("ACCEPTED"))
                {

                    string uuid = support_session_info.UUID;
                    string secret = support_session_info.Secret;

                    string auth64 = SelvatroOneHelper.EncodeBase64(string.Format("{0}:{1}", uuid, secret));

                    string proxyURLfmt = "{0}/?authorization={1}";
                    string proxyURLstring = string.Format(proxyURLfmt, results.Facility_Data.URL, auth64);

                    return proxyURLstring;
                }
                else if (results.Status.Equals("REFUSED"))
                {
                    return null;
                }
                else
                {
                    // Call it again
                    return await PollProxySession(support_session_info, cred);
                }

            }
            catch (Exception){}

            return null;
        }
    }
}
