/*
 * Signs a user in against the server named by SITELINK_SERVER, keeps the tokens in one shared
 * AuthManager, and trades them for a team token and then a per-site lease that implements
 * ICredential. Calls must come in order: a sign-in gives the backend token that SelectTeam needs,
 * and SelectTeam gives the team token that GetLease needs. Every request is built by Request or
 * Post and run on one shared REST client. Failures come back as an errored AuthError, or from
 * GetLease as null plus the JWTDidFail event.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortableRest;

namespace SiteLinkPCL
{
	/// <summary>
	/// Lease answered by POST /v1/leases: signs the support directory's calls.
	/// </summary>
	public class SitelinkLease : ICredential
	{
		[JsonProperty("credential")]
		public JObject Credential { get; set; }
		[JsonProperty("secret")]
		public string Secret { get; set; }
		[JsonProperty("directory_host")]
		public string Directory_Host { get; set; }
		[JsonProperty("support_desk_uuid")]
		public string Support_Desk_UUID { get; set; }

		public string GetCredentialJSON() { return Credential.ToString(Formatting.None); }
		public string GetSecret() { return Secret; }
		public string DirectoryHost() { return Directory_Host; }
		public string UUID() { return Support_Desk_UUID; }
	}

	/// <summary>
	/// Process-wide singleton holding the sign-in tokens, the teams, the chosen team's token and
	/// the lease. The service's address comes from SITELINK_SERVER.
	/// </summary>
	public sealed class AuthManager
	{
		private static readonly object _lockObj = new object();
		/// <summary>
		/// Volatile so that a thread reading _instance outside the lock in Instance sees it only
		/// after the constructor has finished.
		/// </summary>
		private static volatile AuthManager _instance;

		/// <summary>
		/// Read on every access, so each new request uses the variable's current value; when it is
		/// unset, a local default is used.
		/// </summary>
		static string ServerURL { get { return Environment.GetEnvironmentVariable("SITELINK_SERVER") ?? "http://127.0.0.1:5080"; } }
		static string ClientID = "remotesupport.android";
		static string RedirectURL = "https://com.selvatro.remotesupport.android/callback";

		private readonly AuthManagerInfoSL2 Info = new AuthManagerInfoSL2();
		private AccessTokenInfo TeamToken;
		private SitelinkOwnerJWT OwnerJWT;
		private SitelinkLease Lease;
		/// <summary>
		/// A semaphore rather than lock because GetLease awaits network calls while holding it, and
		/// await is not allowed inside a lock block; with a count of 1, concurrent callers wait and
		/// then reuse the lease one of them fetched.
		/// </summary>
		private readonly SemaphoreSlim LeaseLock = new SemaphoreSlim(1, 1);
		private readonly RestClient Client = new RestClient();

		public delegate void JWTFailedHandler();
		public event JWTFailedHandler JWTDidFail;
		public void ClearJWTFailHandler() {
			this.JWTDidFail = null;
		}

		public SalesForceToken SSBearerToken { get { return Info.SSToken; } }

		private AuthManager()
		{
			Client.SetUserAgent<RestClient>("IOS_USER");
		}

		public static AuthManager Instance()
		{
			// The outer check skips locking once the instance exists; the inner one stops two
			// threads that both saw null from each building an instance.
			if (_instance == null)
			{
				lock (_lockObj)
				{
					if (_instance == null)
					{
						_instance = new AuthManager();
					}
				}
			}
			return _instance;
		}

		public static string BrowerLoginURLAndroid()
		{
			return string.Format("{0}/services/oauth2/authorize?response_type=code&client_id={1}&redirect_uri={2}",
				ServerURL, WebUtility.UrlEncode(ClientID), WebUtility.UrlEncode(RedirectURL));
		}

		private RestRequest Request(string path, string bearer, object body = null)
		{
			var request = new RestRequest(ServerURL + path);
			// A null bearer sends no Authorization header, as at the token endpoint, where no
			// token is held yet.
			if (bearer != null)
			{
				request.AddHeader("Authorization", "Bearer " + bearer);
			}
			if (body != null)
			{
				request.AddParameter(body);
			}
			return request;
		}

		private RestRequest Post(string path, string bearer, object body = null)
		{
			var request = Request(path, bearer, body);
			request.Method = System.Net.Http.HttpMethod.Post;
			request.ContentType = ContentTypes.Json;
			return request;
		}

		public Task<AuthError> GetAuthWithSSOCode(string code)
		{
			return SignIn(new CodeRequestInfo { Grant = "authorization_code", Code = code });
		}

		public Task<AuthError> RefreshSalesForceAndBackendToken(string refreshToken)
		{
			var body = new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } };
			return SignIn(body);
		}

		/// <summary>
		/// Sign-in token, then the backend token, then the teams; any refused step gives an
		/// errored AuthError with the reason.
		/// </summary>
		private async Task<AuthError> SignIn(object grant)
		{
			// The three calls run in order, each using a token from the one before. An exception
			// is caught, but fields set by earlier steps keep their new values: a failure at the
			// team list leaves the new SSToken and BEToken in place.
			try
			{
				AuthResponseInfo auth = await Client.ExecuteAsync<AuthResponseInfo>(Post("/services/oauth2/token", null, grant));
				Info.SSToken = new SalesForceToken(auth.Access_Token, auth.Refresh_Token);
				Info.BEToken = await Client.ExecuteAsync<AccessTokenInfo>(Post("/v1/auth/token", auth.Access_Token));
				Info.Teams = await Client.ExecuteAsync<List<TeamInfo>>(Request("/v1/teams", Info.BEToken.Access_Token));
				return new AuthError(false, null);
			}
			catch (Exception e)
			{
				return new AuthError(true, e.Message);
			}
		}

		public IList<TeamInfo> GetTeamList()
		{
			return Info.Teams;
		}

		public async Task<AuthError> SelectTeam(string teamID)
		{
			try
			{
				var body = new TokenRequestInfo { Grant = "team", Account_ID = teamID };
				TeamToken = await Client.ExecuteAsync<AccessTokenInfo>(Post("/v1/auth/token", Info.BEToken.Access_Token, body));
				Info.CurrentTeamID = teamID;
				// Cleared so the next GetLease fetches a fresh owner JWT and lease under the newly
				// chosen team.
				OwnerJWT = null;
				Lease = null;
				return new AuthError(false, null);
			}
			catch (Exception e)
			{
				return new AuthError(true, e.Message);
			}
		}

		/// <summary>
		/// The site's lease, fetched with the team owner's JWT and kept until that JWT is expiring.
		/// A refused call raises JWTDidFail and gives null.
		/// </summary>
		public async Task<ICredential> GetLease(SL2SiteInfo site)
		{
			await LeaseLock.WaitAsync();
			try
			{
				// Refetches when nothing is cached, the owner JWT is expiring, or the site is not
				// the one the lease was fetched for. For example, GetLease(A) followed by
				// GetLease(B) fetches twice, while two calls for A with an unexpired JWT fetch
				// once.
				if (Lease == null || OwnerJWT == null || OwnerJWT.JWT.IsExpiring() || Info.SiteID != site.SiteIdentifier)
				{
					Lease = null;
					OwnerJWT = null;
					OwnerInfo owner = await Client.ExecuteAsync<OwnerInfo>(Request("/v1/teams/" + site.SiteIdentifier + "/owner", TeamToken.Access_Token));
					OwnerJWT = new SitelinkOwnerJWT(owner);
					Lease = await Client.ExecuteAsync<SitelinkLease>(Post("/v1/leases", OwnerJWT.JWT.ToString()));
					// Set only after both calls succeed, so a failed fetch never marks the site as
					// cached.
					Info.SiteID = site.SiteIdentifier;
				}
				return Lease;
			}
			catch (Exception)
			{
				Lease = null;
				OwnerJWT = null;
				// Handlers run synchronously here, while LeaseLock is still held; it is released
				// only in finally.
				JWTDidFail?.Invoke();
				return null;
			}
			finally
			{
				// In finally, so that neither the exception path nor the normal return can leave
				// later callers waiting on the semaphore forever.
				LeaseLock.Release();
			}
		}
	}
}
