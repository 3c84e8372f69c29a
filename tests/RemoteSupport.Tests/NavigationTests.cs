using System;
using System.Threading;
using Xunit;

namespace RemoteSupport.Tests
{
    public class NavigationTests
    {
        const string Expired = "dialog: Error / Your credentials have expired, please sign in again [OK]";
        const string Exit = "dialog: Exit Support Desk App? [OK] [Cancel]";

        [Fact]
        public void ExpiredCredentialsAskToSignInAgainAndOkSignsIn()
        {
            using (var app = AppSession.Start(d => d["token_seconds"] = 5))
            {
                Assert.Contains("tab 0 Devices [3]", app.SignIn());
                // Half a second past the five-second lifetime, so the refresh meets expired
                // tokens.
                Thread.Sleep(5500);
                string screen = app.Do("tab 0", "tap FragmentDevices_Refresh");
                Assert.Contains(Expired, screen);
                // With the expiry dialog up, the Devices list is shown empty, with badge 0.
                Assert.Contains("tab 0 Devices [0]*", screen);

                // Renamed on the server before OK, so seeing the new name proves that the list was
                // reloaded after signing in again rather than kept.
                app.Server.Team("1")["pairings"][0]["client"]["name"] = "Excavator EX14";
                screen = app.Do("press OK");
                Assert.Contains("toast: Please wait while transferring to Selvatro.com", screen);
                Assert.Contains("activity: MainActivity", screen);
                Assert.Contains("title: Northern Quarry #1001", screen);
                Assert.Contains("tab 0 Devices [3]*", screen);
                Assert.Contains("row 0: Excavator EX14 | CAT 336F | green_circle", screen);
                Assert.DoesNotContain("dialog:", screen);
            }
        }

        [Fact]
        public void BackLeavesDetailsThenAsksBeforeExiting()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                Assert.Contains("FragmentDeviceDetails_Remote", app.Do("tab 0", "row 0"));
                string screen = app.Do("back");
                Assert.Contains("row 0: Excavator EX12 | CAT 336F | green_circle", screen);
                Assert.DoesNotContain("FragmentDeviceDetails_Remote", screen);
                Assert.DoesNotContain("dialog:", screen);

                Assert.Contains("row 7: Message | Blade control not responding", app.Do("tab 1", "row 0"));
                screen = app.Do("back");
                Assert.Contains("row 0: OPEN | HIGH | Blade control not responding", screen);
                Assert.DoesNotContain("dialog:", screen);

                // Back on a main-screen list with no details open asks before leaving the app;
                // Cancel keeps the app running and OK ends it.
                Assert.Contains(Exit, app.Do("back"));
                screen = app.Do("press Cancel");
                Assert.Contains("activity: MainActivity", screen);
                Assert.Contains("row 0: OPEN | HIGH | Blade control not responding", screen);
                Assert.DoesNotContain("dialog:", screen);
                Assert.False(app.Ended);

                Assert.Contains(Exit, app.Do("back"));
                Assert.Contains("ended", app.Do("press OK"));
                Assert.True(app.Ended);
            }
        }

        [Fact]
        public void RotateKeepsMainScreenListsBadgesOpenDetailsAndChosenRequest()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string screen = app.Do("tab 1", "rotate");
                Assert.Contains("title_text: Northern Quarry #1001", screen);
                // Every badge and the chosen tab must survive the rotation.
                foreach (string tab in new[] { "tab 0 Devices [3]", "tab 1 Support [2]*", "tab 2 Pair [1]", "tab 3 Unpair [1]" })
                {
                    Assert.Contains(tab, screen);
                }
                Assert.Contains("row 1: PROGRESSING | NORMAL | Please load the new design file", screen);
                Assert.Contains("row 2: Grader G14 | CAT 14M | grey_circle", app.Do("tab 0"));

                screen = app.Do("row 1", "rotate");
                Assert.Contains("title_text: Northern Quarry #1001", screen);
                Assert.Contains("row 1: Client Name | Dozer D6", screen);
                Assert.Contains("FragmentDeviceDetails_Remote", screen);
                Assert.Contains("row 1: Dozer D6 | GX55 Dozer | green_circle", app.Do("back"));

                screen = app.Do("tab 2", "row 0", "rotate");
                // The pair request chosen before rotating is still checked, shown as [x] at the
                // end of its row.
                Assert.Contains("CAT CS56B | " + DateTimeOffset.FromUnixTimeMilliseconds(1735808400000).ToLocalTime().DateTime.ToString("g") + " [x]", screen);
                Assert.Contains("bottom_selection", screen);
                Assert.Contains("tab 2 Pair [0]*", app.Do("tap support_details_config"));
                Assert.Contains("row 3: Compactor CS56 | CAT CS56B | green_circle", app.Do("tab 0"));
            }
        }

        [Fact]
        public void RotateKeepsTypedTextCheckedStatusAndDraggedOrderInTheEditors()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                // tagEdit#0 is the Site field; the typed text must outlive the rotation and reach
                // the service on Save.
                string screen = app.Do("tab 0", "row 1", "tap FragmentDeviceDetails_EditTags", "type tagEdit#0 West pit", "rotate");
                Assert.Contains("activity: TagActivity", screen);
                Assert.Contains("row 0: Site | West pit", screen);
                app.Do("tap Save_Button");
                Assert.Equal("West pit", (string)app.Server.Team("1")["pairings"][1]["tags"]["site"]);

                screen = app.Do("tab 1", "row 0", "tap support_details_config", "check edit_resolved", "type edit_description Blade fixed", "rotate");
                Assert.Contains("activity: SupportRequestEditActivity", screen);
                Assert.Contains("edit_resolved: Resolved [x]", screen);
                Assert.Contains("edit_new: New [ ]", screen);
                Assert.Contains("edit_description: Blade fixed", screen);
                app.Do("tap edit_apply");
                var request = app.Server.Team("1")["support_requests"][0];
                Assert.Equal("RESOLVED", (string)request["status"]);
                Assert.Equal("Blade fixed", (string)request["message"]);

                screen = app.Do("tab 0", "tap FragmentDevices_Columns", "drag 2 0", "rotate");
                Assert.Contains("activity: ColumnPrefsActivity", screen);
                // Carriage returns are removed so that the trailing \n shows each row holds
                // exactly that field name and nothing after it.
                Assert.Contains("row 0: Client ID\n", screen.Replace("\r", ""));
                Assert.Contains("row 1: Client Name\n", screen.Replace("\r", ""));
                Assert.Contains("row 0: c1a00001-0000-4000-8000-000000000001 | Excavator EX12", app.Do("back"));
            }
        }
    }
}
