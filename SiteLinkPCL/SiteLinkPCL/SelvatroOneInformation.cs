/*
 * JSON shapes for sign-in, tokens, clients, sites and teams. AuthInfo, TokenRequestInfo,
 * CodeRequestInfo and AccessTokenInfo carry explicit lowercase names such as grant_type and
 * access_token. The other types rely on their property names matching the JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SiteLinkPCL
{
	public class AuthResponseInfo
	{
		public string Access_Token {get;set;}
		public string Token_Type{get;set;}
		public long Expires_In{get;set;}
		public string Refresh_Token{get;set;}
		public string Id_Token{get;set;}
		public AuthUserInfo User{get;set;}
	}

	public class AuthUserInfo{
		public string Id{get;set;}
		public string UserName{get;set;}
		public string FirstName{get; set;}
		public string LastName{get; set;}
		public string Email{get; set;}
		public string Currency{get; set;}
		public string Billingcountry{get; set;}
		public string BillingState{get; set;}
		public string BillingAccountId{get; set;}

	}
		
	public class AuthInfo
	{

		/// <summary>
		/// grant_type, username and password are the JSON keys, whatever the C# property names.
		/// </summary>
		[JsonProperty("grant_type")]
		public string Grant {get;set;}

		[JsonProperty("username")]
		public string Username {get;set;}

		[JsonProperty("password")]
		public string Password {get;set;}

	}

	public class TokenRequestInfo
	{

		[JsonProperty("grant_type")]
		public string Grant {get;set;}

		[JsonProperty("account_id")]
		public string Account_ID{get;set;}

	}

	public class AccessTokenInfo
	{

		/// <summary>
		/// The only constructor takes the token, so a token of t serializes as
		/// {"access_token":"t"}.
		/// </summary>
		public AccessTokenInfo (string token)
		{

			Access_Token = token;
		}
		[JsonProperty("access_token")]
		public string Access_Token {get;set;}
	}

	public class CodeRequestInfo
	{

		[JsonProperty("grant_type")]
		public string Grant {get;set;}

		/// <summary>
		/// Code is a public field, not a property, but the attribute still gives it the JSON key
		/// code.
		/// </summary>
		[JsonProperty("code")]
		public string Code;
	}

	public class ClientInfo {

		public int ID { get; set; }

		public string Name { get; set; }

		public string Machine_Name { get; set; }

		/// <summary>
		/// SiteLinkClient keys its client map by this value and matches it against a pairing
		/// client's MAC_3DMC or Id_Pocket3D.
		/// </summary>
		public string Unique { get; set; }

		[JsonProperty("link")]
		public List<RelLinkPair> RelLinks { get; set; }
	}

	public class ClientCollection {

		public int Total { get; set;}

		public List<ClientInfo> Clients { get; set;}
	}

	public class SL2SitesCollection{

		public SL2SitesCollection(){

		}

		/// <summary>
		/// The list sits under the JSON key items, not under SiteList.
		/// </summary>
		[JsonProperty("items")]
		public List<SL2TeamSiteInfo> SiteList {get; set;}

		public string Next_Key { get; set;}

	}
	public class RDMContactInfo {

		public string Email { get; set;}

		public string Name { get; set;}

		public string Phone { get; set;}

	}

	public class SL2TeamSiteInfo
    {

		/// <summary>
		/// Bound to the short JSON key dc.
		/// </summary>
		[JsonProperty("dc")]
		public string DataCenter { get; set;}

		public string UUID { get; set;}

		public string Identifier { get; set;}

		public bool Archived { get; set;}

		public string RDM_Name { get; set;}

		public string Region { get; set;}

		public string Owner_email { get; set;}

		public long Create_timestamp_ms { get; set;}

		public long Modify_timestamp_ms { get; set;}

		public RDMContactInfo RDM_Contact{ get; set; }

	}

	public class TeamInfo {

		public TeamInfo()
		{

		}

		public string ID { get; set;}
		public string Name { get; set; }
		public string Role { get; set;}
		public string Description { get; set;}
		public string CountryCode { get; set;}
		public string City { get; set;}

	}
}
