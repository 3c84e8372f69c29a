/*
 * Calls the library's sign-in and support managers directly against a TestServer seeded with the
 * sample data, with no app screens involved. SignIn exchanges a one-time code from the server for
 * tokens, then selects team "1", which later calls need. AuthManager is reached through a shared
 * instance, so its state carries over from one call to the next.
 */
using System.Linq;
using System.Threading.Tasks;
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
        /// <summary>
        /// The site that the pairing calls ask for: team "1" as the main desk.
        /// </summary>
        static readonly SL2SiteInfo Site = new SL2SiteInfo(DeskType.MainDesk, "1", "Northern Quarry");
        /// <summary>
        /// UUIDs of the three sample pairings, in the order the server keeps them.
        /// </summary>
        const string Excavator = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d501", Dozer = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d502", Grader = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d503";

        static AuthManager Auth { get { return AuthManager.Instance(); } }
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so each test gets its own
        /// manager.
        /// </summary>
        readonly RemoteSupportManager Manager = new RemoteSupportManager();

        static async Task SignIn(TestServer server)
        {
            AuthError error = await Auth.GetAuthWithSSOCode(server.Code());
            Assert.False(error.Errored, error.Message);
            Assert.False((await Auth.SelectTeam("1")).Errored);
        }

        [Fact]
        public async Task RefusedCodeOrTeamGivesAuthError()
        {
            using (var server = TestServer.Start())
            {
                // An unknown code fails, and the message carries the server's OAuth error name.
                AuthError error = await Auth.GetAuthWithSSOCode("no-such-code");
                Assert.True(error.Errored);
                Assert.Contains("invalid_grant", error.Message);

                string code = server.Code();
                // A code works only once: reusing it is refused, and so is a team id that is not
                // in the data.
                Assert.False((await Auth.GetAuthWithSSOCode(code)).Errored);
                Assert.True((await Auth.GetAuthWithSSOCode(code)).Errored);
                Assert.True((await Auth.SelectTeam("99")).Errored);
            }
        }

        [Fact]
        public async Task PairingsComeOverSeveralPages()
        {
            // With two items per page, the three pairings take two requests; the result holds all
            // three in order.
            using (var server = TestServer.Start(d => d["page_size"] = 2))
            {
                await SignIn(server);
                PairingInfo pairings = await Manager.GetPairingForSite(Site);
                Assert.Equal(new[] { Excavator, Dozer, Grader }, pairings.Values.Select(p => p.UUID));
                // The paging fields describe the last page: it starts at index 2 and returned 1
                // item.
                Assert.Equal(2, pairings.first_index);
                Assert.Equal(1, pairings.returned_size);

                // Client fields, facilities, tags and external ids all come through from the JSON.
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
    }
}

