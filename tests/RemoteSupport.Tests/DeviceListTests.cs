using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RemoteSupport.Tests
{
    /// <summary>The Devices list, a device's details, its tags and unpairing it.</summary>
    public class DeviceListTests
    {
        /// <summary>
        /// The pairings array of team 1 as the server holds it: edits here change what the next
        /// call to the service returns, and the tests read it to see the app's changes.
        /// </summary>
        static JArray Pairings(AppSession app)
        {
            return (JArray)app.Server.Team("1")["pairings"];
        }

        static string Local(long ms)
        {
            // Formats Unix milliseconds as the short date and time in the test machine's own zone
            // and culture, for comparing with the detail rows.
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().DateTime.ToString("g");
        }

        [Fact]
        public void ListShowsNamesAndConnectionAndRefreshShowsTheServicesChange()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 0");
                Assert.Contains("row 0: Excavator EX12 | CAT 336F | green_circle", s);
                Assert.Contains("row 2: Grader G14 | CAT 14M | grey_circle", s);

                // Pairing 2 is connected and renamed behind the app's back; only the refresh
                // should bring both changes to the screen, with grey_circle turning to
                // green_circle.
                Pairings(app)[2]["client"]["connected"] = true;
                Pairings(app)[2]["client"]["name"] = "Grader G15";
                s = app.Do("tap FragmentDevices_Refresh");
                Assert.Contains("row 2: Grader G15 | CAT 14M | green_circle", s);
            }
        }

        [Fact]
        public void DetailsShowTheDeviceAndOnlyTheButtonsItOffers()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 0", "row 0");
                Assert.Contains("row 0: Client ID | c1a00001-0000-4000-8000-000000000001", s);
                Assert.Contains("row 1: Client Name | Excavator EX12", s);
                Assert.Contains("row 2: Machine | CAT 336F", s);
                Assert.Contains("row 3: Conn. Start | " + Local(1735722000000), s);
                Assert.Contains("row 4: Conn. End | " + Local(1735635600000), s);
                Assert.Contains("row 5: Site | North pit", s);
                Assert.Contains("row 6: Operator | J. Smith", s);
                Assert.Contains("FragmentDeviceDetails_Remote image=", s);
                Assert.Contains("FragmentDeviceDetails_Reboot image=", s);

                s = app.Do("back");
                Assert.Contains("FragmentDevices_Refresh", s);
                Assert.Contains("row 2: Grader G14 | CAT 14M | grey_circle", s);

                s = app.Do("row 1");
                Assert.Contains("row 1: Client Name | Dozer D6", s);
                Assert.Contains("FragmentDeviceDetails_Remote image=", s);
                // Each device shows only the action buttons its pairing offers: device 0 has both,
                // device 1 only Remote, and device 2 neither.
                Assert.DoesNotContain("FragmentDeviceDetails_Reboot image=", s);

                s = app.Do("back", "row 2");
                Assert.Contains("row 1: Client Name | Grader G14", s);
                Assert.DoesNotContain("FragmentDeviceDetails_Remote image=", s);
                Assert.DoesNotContain("FragmentDeviceDetails_Reboot image=", s);
            }
        }

        [Fact]
        public void EditedTagsReachTheServiceAndTheDetails()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 0", "row 0", "tap FragmentDeviceDetails_EditTags");
                Assert.Contains("activity: TagActivity", s);
                Assert.Contains("row 0: Site | North pit", s);
                Assert.Contains("row 1: Operator | J. Smith", s);

                // tagEdit#1 is the Operator field, the second row of the tag editor.
                s = app.Do("type tagEdit#1 K. Lee", "tap Save_Button");
                Assert.Contains("activity: MainActivity", s);
                Assert.Equal("K. Lee", (string)Pairings(app)[0]["tags"]["operator"]);
                Assert.Equal("North pit", (string)Pairings(app)[0]["tags"]["site"]);

                s = app.Do("row 0");
                Assert.Contains("row 6: Operator | K. Lee", s);
            }
        }

        [Fact]
        public void UnpairCancelKeepsTheDeviceAndOkRemovesIt()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 0", "row 2", "tap FragmentDeviceDetails_Unpair");
                Assert.Contains("dialog: Unpair this device", s);

                s = app.Do("press Cancel");
                Assert.DoesNotContain("Unpair this device", s);
                Assert.Contains("row 1: Client Name | Grader G14", s);
                // Cancel must leave the service's three pairings as they were.
                Assert.Equal(3, Pairings(app).Count);

                s = app.Do("tap FragmentDeviceDetails_Unpair", "press OK");
                // The Devices tab badge counts the pairings, now two.
                Assert.Contains("tab 0 Devices [2]", s);
                Assert.DoesNotContain("Grader G14", s);
                Assert.DoesNotContain(Pairings(app), p => (string)p["client"]["name"] == "Grader G14");
                Assert.Equal(2, Pairings(app).Count);
            }
        }
    }
}
