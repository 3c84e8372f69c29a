using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    /// <summary>
    /// The library's service calls (AuthManager, RemoteSupportManager) against the service stand-in
    /// with the sample data.
    /// </summary>
    public class ServiceTests
    {
        static readonly SL2SiteInfo Site = new SL2SiteInfo(DeskType.MainDesk, "1", "Northern Quarry");
        const string Excavator = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d501", Dozer = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d502", Grader = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d503";
        const string PairRequest = "7c3d0001-0000-4000-8000-000000000001", UnpairRequest = "8d4e0001-0000-4000-8000-000000000001";
        const string OpenRequest = "5a7e0001-0000-4000-8000-000000000001";

        static AuthManager Auth { get { return AuthManager.Instance(); } }
        readonly RemoteSupportManager Manager = new RemoteSupportManager();

        static async Task SignIn(TestServer server)
        {
            AuthError error = await Auth.GetAuthWithSSOCode(server.Code());
            Assert.False(error.Errored, error.Message);
            Assert.False((await Auth.SelectTeam("1")).Errored);
        }

        static string Connection(TestServer server, string pairing)
        {
            return (string)server.Team("1")["pairings"].First(p => (string)p["uuid"] == pairing)["client"]["connections"][0]["uuid"];
        }

        [Fact]
        public async Task SignInByCodeGivesTeamsThenDesk()
        {
            using (var server = TestServer.Start())
            {
                AuthError error = await Auth.GetAuthWithSSOCode(server.Code());
                Assert.False(error.Errored, error.Message);
                Assert.Equal(new[] { "Northern Quarry", "Southern Roads" }, Auth.GetTeamList().Select(t => t.Name));
                Assert.False((await Auth.RefreshSalesForceAndBackendToken(Auth.SSBearerToken.Refresh_Token)).Errored);
                Assert.False((await Auth.SelectTeam("1")).Errored);

                DeskInfo desk = await Manager.GetDeskForSite(Site);
                Assert.Equal("1001", desk.Key);
                Assert.Equal("Northern Quarry desk", desk.Name);
                Assert.Equal(new[] { "Site", "Operator" }, desk.Pairing_Tag_Metadata.Select(m => m.Display));
                Assert.Equal(3, desk.Pairing_Count);
            }
        }

        [Fact]
        public async Task RefusedCodeOrTeamGivesAuthError()
        {
            using (var server = TestServer.Start())
            {
                AuthError error = await Auth.GetAuthWithSSOCode("no-such-code");
                Assert.True(error.Errored);
                Assert.Contains("invalid_grant", error.Message);

                string code = server.Code();
                Assert.False((await Auth.GetAuthWithSSOCode(code)).Errored);
                Assert.True((await Auth.GetAuthWithSSOCode(code)).Errored);
                Assert.True((await Auth.SelectTeam("99")).Errored);
            }
        }

        [Fact]
        public async Task PairingsComeOverSeveralPages()
        {
            using (var server = TestServer.Start(d => d["page_size"] = 2))
            {
                await SignIn(server);
                PairingInfo pairings = await Manager.GetPairingForSite(Site);
                Assert.Equal(new[] { Excavator, Dozer, Grader }, pairings.Values.Select(p => p.UUID));
                Assert.Equal(2, pairings.first_index);
                Assert.Equal(1, pairings.returned_size);

                PairingClientDict excavator = pairings.Values[0].Client, dozer = pairings.Values[1].Client;
                Assert.Equal("Excavator EX12", excavator.Name);
                Assert.Equal("CAT 336F", excavator.Machine_Name);
                Assert.True(excavator.Connected);
                Assert.Equal(1735722000000, excavator.Last_Connection_Up_TS);
                Assert.Equal("e1b00001-0000-4000-8000-000000000001", excavator.Connections[0].UUID);
                Assert.Equal(new[] { "vnc.control", "httpproxy" }, pairings.Values[0].Facilities);
                Assert.Equal("J. Smith", pairings.Values[0].Tags["operator"]);
                Assert.Equal("GX55A7K2", dozer.External_Ids.MAC_3DMC);
                Assert.False(pairings.Values[2].Client.Connected);
            }
        }

        [Fact]
        public async Task RequestListsCarryTheirMachines()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                SupportRequestInfo support = await Manager.GetSupportRequestForSite(Site);
                Assert.Equal(new[] { "OPEN", "PROGRESSING" }, support.Values.Select(r => r.Status));
                Assert.Equal("Excavator EX12", support.Values[0].Pairing.Client.Name);
                Assert.Equal("HIGH", support.Values[0].Priority);
                Assert.Equal("Compactor CS56", (await Manager.GetPairRequestForSite(Site)).Values.Single().Client.Name);
                UnpairRequestValue unpair = (await Manager.GetUnpairRequestForSite(Site)).Values.Single();
                Assert.Equal(Grader, unpair.Pair_Request.UUID);
                Assert.Equal("Grader G14", unpair.Pair_Request.Client.Name);
            }
        }

        [Theory]
        [InlineData(RemoteSupportManager.PairType.SL_Pairing, true, 4)]
        [InlineData(RemoteSupportManager.PairType.SL_Pairing, false, 3)]
        [InlineData(RemoteSupportManager.PairType.SL_Unpairing, true, 2)]
        [InlineData(RemoteSupportManager.PairType.SL_Unpairing, false, 3)]
        public async Task PairAndUnpairRequestsAreApprovedOrDenied(RemoteSupportManager.PairType type, bool approve, int pairings)
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                string id = type == RemoteSupportManager.PairType.SL_Pairing ? PairRequest : UnpairRequest;
                PairRequestApproval answer = await Manager.ApproveUnpairRequest(type, approve, Site, id.ToUpperInvariant());
                Assert.Equal(approve ? "APPROVED" : "DENIED", answer.Status);
                Assert.Equal(type == RemoteSupportManager.PairType.SL_Pairing ? "Compactor CS56" : "Grader G14", answer.client.Name);
                Assert.Equal(pairings, (await Manager.GetPairingForSite(Site)).Values.Count);
                Assert.Empty(type == RemoteSupportManager.PairType.SL_Pairing ? (await Manager.GetPairRequestForSite(Site)).Values.Cast<object>()
                    : (await Manager.GetUnpairRequestForSite(Site)).Values);
                Assert.Null(await Manager.ApproveUnpairRequest(type, approve, Site, id));
            }
        }

        [Fact]
        public async Task DeletedPairingIsGone()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                Assert.Equal("DELETED", (await Manager.DeletePairing(Dozer, Site)).Status);
                Assert.Equal(new[] { Excavator, Grader }, (await Manager.GetPairingForSite(Site)).Values.Select(p => p.UUID));
                Assert.Null(await Manager.DeletePairing(Dozer, Site));
            }
        }

        [Fact]
        public async Task TagsUpdateReplacesTags()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                var tags = new Dictionary<string, string> { { "site", "West pit" } };
                Assert.NotNull(await Manager.PairingTagsUpdate(Excavator, tags, Site));
                Assert.Equal(tags, (await Manager.GetPairingForSite(Site)).Values[0].Tags);
                Assert.Equal("West pit", (string)server.Team("1")["pairings"][0]["tags"]["site"]);
            }
        }

        [Fact]
        public async Task SupportRequestUpdateIsHeld()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                var update = new SupportRequestUpdateInfo(SupportRequestStatus.SL_REQ_RESOLVED, "Fixed on site");
                Assert.Equal("RESOLVED", (await Manager.SupportRequestSendUpdate(OpenRequest, update, Site)).Status);
                SupportRequestValue request = (await Manager.GetSupportRequestForSite(Site)).Values[0];
                Assert.Equal("RESOLVED", request.Status);
                Assert.Equal("Fixed on site", request.Message);
                Assert.Equal("Fixed on site", (string)server.Team("1")["support_requests"][0]["message"]);
            }
        }

        [Theory]
        [InlineData(Excavator, "vnc.control", false, "false", "false")]
        [InlineData(Dozer, "vnc.view", true, "true", "true")]
        public async Task RequestFacilityGivesViewerURL(string pairing, string facility, bool gx55, string viewOnly, string keypad)
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                string url = await Manager.RequestFacility(Connection(server, pairing), facility, Site, gx55);
                Assert.StartsWith("https://viewer.example/novnc/?", url);
                var query = url.Split('?', 2)[1].Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                Assert.Equal(viewOnly, query["view_only"]);
                Assert.Equal(keypad, query["show_keypad"]);
                var uri = System.Text.RegularExpressions.Regex.Match(query["uri"], "^ws://127\\.0\\.0\\.1:\\d+/vnc/([0-9a-f-]{36})\\?authorization=([A-Za-z0-9+/=]+)\\.[0-9a-f]{40}$");
                Assert.True(uri.Success, query["uri"]);
                Assert.Equal("{\"uuid\":\"" + uri.Groups[1].Value + "\",\"algorithm\":\"HmacSHA1\"}", SelvatroOneHelper.DecodeBase64(uri.Groups[2].Value));
            }
        }

        [Fact]
        public async Task RequestFacilityIsRefusedWhenNotConnectedOrNotOffered()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                Assert.Null(await Manager.RequestFacility(Connection(server, Grader), "vnc.control", Site));
                Assert.Null(await Manager.RequestFacility(Connection(server, Dozer), "vnc.control", Site, true));
                Assert.Null(await Manager.RequestProxyFacility(Connection(server, Dozer), Site));
            }
        }

        [Fact]
        public async Task ProxyFacilityOpensTheMachinePageAfterLogin()
        {
            using (var server = TestServer.Start())
            using (var http = new HttpClient())
            {
                await SignIn(server);
                string url = await Manager.RequestProxyFacility(Connection(server, Excavator), Site);
                Assert.Matches("^" + server.Url + "/proxy/[0-9a-f-]{36}/\\?authorization=", url);

                HttpResponseMessage answer = await http.GetAsync(url);
                Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
                Assert.Equal("Basic realm=\"CAT 336F\"", answer.Headers.WwwAuthenticate.Single().ToString());

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:grade2024")));
                answer = await http.SendAsync(request);
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Contains("<title>CAT 336F</title>", await answer.Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(url.Split('?')[0] + "?authorization=" + SelvatroOneHelper.EncodeBase64("x:y"))).StatusCode);
            }
        }

        [Fact]
        public async Task WrongSignatureIsRefused()
        {
            using (var server = TestServer.Start())
            {
                await SignIn(server);
                var lease = (SitelinkLease)await Auth.GetLease(Site);
                string secret = lease.Secret;
                lease.Secret = "not the secret";
                Assert.Null(await Manager.GetDeskForSite(Site));
                lease.Secret = secret;
                Assert.NotNull(await Manager.GetDeskForSite(Site));
            }
        }

        [Fact]
        public async Task ExpiredTokensRaiseJWTDidFail()
        {
            using (var server = TestServer.Start(d => d["token_seconds"] = 1))
            {
                await SignIn(server);
                Assert.NotNull(await Manager.GetDeskForSite(Site));
                bool failed = false;
                Auth.JWTDidFail += () => failed = true;
                try
                {
                    await Task.Delay(1500);
                    Assert.Null(await Manager.GetDeskForSite(Site));
                    Assert.True(failed);
                }
                finally
                {
                    Auth.ClearJWTFailHandler();
                }
            }
        }
    }
}
