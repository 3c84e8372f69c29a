/*
 * Checks how a pairing's client takes its display names from the client list held by a shared
 * instance. Merged loads that list afresh, then merges a client whose own name is "Own name" with
 * the given tablet and phone ids.
 */
using System.Collections.Generic;
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class SiteLinkClientTests
    {
        /// <summary>
        /// External_Ids stays null when both ids are null, so merging must cope with a client that
        /// has none.
        /// </summary>
        static PairingClientDict Merged(string tablet, string phone)
        {
            SiteLinkClient.Instance().UpdateClientList(new List<ClientInfo> {
                new ClientInfo { Unique = "TAB1", Name = "Tablet client", Machine_Name = "Dozer" },
                new ClientInfo { Unique = "PH1", Name = "Phone client", Machine_Name = "Grader" },
            });
            var client = new PairingClientDict { Name = "Own name" };
            if (tablet != null || phone != null) { client.External_Ids = new ClientExternalIds { MAC_3DMC = tablet, Id_Pocket3D = phone }; }
            SiteLinkClient.Instance().MergeClientDict(client);
            return client;
        }

        [Fact]
        public void NamesComeByTabletIdThenPhoneIdElseThePairingsOwn()
        {
            // A tablet id match wins over a phone id match; when only the phone id matches, both
            // the client and machine names come from that entry, and with no match the pairing's
            // own name stays.
            Assert.Equal("Tablet client", Merged("TAB1", "PH1").Client_Name);
            var byPhone = Merged("UNKNOWN", "PH1");
            Assert.Equal(new[] { "Phone client", "Grader" }, new[] { byPhone.Client_Name, byPhone.Machine_Name });
            Assert.Equal("Own name", Merged("UNKNOWN", null).Client_Name);
            Assert.Equal("Own name", Merged(null, null).Client_Name);
        }

        [Fact]
        public void UpdateClientListReplacesTheWholeMap()
        {
            // After the list is replaced by one holding only the phone entry, the tablet id
            // matches nothing, so no entry from the earlier list remains.
            Merged(null, null);
            SiteLinkClient.Instance().UpdateClientList(new List<ClientInfo> { new ClientInfo { Unique = "PH1", Name = "Later" } });
            var client = new PairingClientDict { Name = "Own", External_Ids = new ClientExternalIds { MAC_3DMC = "TAB1" } };
            SiteLinkClient.Instance().MergeClientDict(client);
            Assert.Equal("Own", client.Client_Name);
        }
    }
}
