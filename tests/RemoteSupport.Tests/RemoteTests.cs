using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class RemoteTests
    {
        /// <summary>
        /// Signs in, then opens the details of the given row of tab 0, the device list; callers
        /// rely on the signed-in state this leaves.
        /// </summary>
        static string Details(AppSession app, int row)
        {
            app.SignIn();
            return app.Do("tab 0", "row " + row);
        }

        /// <summary>
        /// Returns the live JSON of team "1"'s nth pairing on the server, so edits to it change
        /// later answers without restarting the app.
        /// </summary>
        static JObject Pairing(AppSession app, int n) { return (JObject)app.Server.Team("1")["pairings"][n]; }

        /// <summary>
        /// Picks the first trimmed screen line starting with "web: "; First throws if the screen
        /// shows no web view.
        /// </summary>
        static string Web(string screen)
        {
            return screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("web: "));
        }

        // The viewer's uri= must be the session's ws:// URL signed with the session's own uuid.
        static void AssertSignedVncUrl(AppSession app, string web)
        {
            // Takes the uri query value up to the next '&' and unescapes it, since the viewer
            // receives the session URL percent-encoded.
            string uri = Uri.UnescapeDataString(Regex.Match(web, "uri=([^&]+)").Groups[1].Value);
            // Host and port must be the test server's; the path holds a 36-character uuid, and the
            // authorization is a Base64 credential, a dot and 40 lowercase hex characters, the
            // length of an HMAC-SHA1 digest.
            var m = Regex.Match(uri, @"^ws://" + Regex.Escape(new Uri(app.Server.Url).Authority) + @"/vnc/([0-9a-f-]{36})\?authorization=([A-Za-z0-9+/=]+)\.[0-9a-f]{40}$");
            Assert.True(m.Success, uri);
            // The credential is decoded to JSON, and its uuid must equal the uuid in the path.
            Assert.Equal(m.Groups[1].Value, (string)JObject.Parse(SelvatroOneHelper.DecodeBase64(m.Groups[2].Value))["uuid"]);
        }

        [Fact]
        public void RemoteViewOpensTheViewerOnTheSignedSessionUrlWithControlOrViewOnly()
        {
            using (var app = AppSession.Start())
            {
                Details(app, 0);
                string screen = app.Do("tap FragmentDeviceDetails_Remote");
                Assert.Contains("activity: RemoteViewActivity", screen);
                string web = Web(screen);
                // Row 0's machine allows control, so the viewer is neither view-only nor showing
                // the keypad.
                Assert.StartsWith("web: https://viewer.example/novnc/?uri=", web);
                Assert.Contains("&view_only=false&show_keypad=false", web);
                AssertSignedVncUrl(app, web);

                // GX55 (vnc.view only, MAC_3DMC of 8 letters and digits)
                Assert.Contains("activity: MainActivity", app.Do("back", "back"));
                // Back on the list, row 1 opens a machine that offers view only, which flips both
                // flags to true.
                screen = app.Do("row 1", "tap FragmentDeviceDetails_Remote");
                Assert.Contains("activity: RemoteViewActivity", screen);
                web = Web(screen);
                Assert.Contains("&view_only=true&show_keypad=true", web);
                AssertSignedVncUrl(app, web);
            }
        }

        [Fact]
        public void RemoteViewWithoutVncFacilityOrRefusedByTheMachineShowsTheError()
        {
            // Leaves pairing 0 with only the httpproxy facility, so it has no vnc facility and the
            // app must refuse before opening a viewer.
            using (var app = AppSession.Start(d => d["teams"][0]["pairings"][0]["facilities"] = new JArray("httpproxy")))
            {
                Details(app, 0);
                string screen = app.Do("tap FragmentDeviceDetails_Remote");
                Assert.Contains("activity: MainActivity", screen);
                Assert.Contains("dialog: Error / Machine does not support remote viewing [OK]", screen);
                // Pressing OK dismisses the dialog, so no dialog line remains.
                Assert.DoesNotContain("dialog:", app.Do("press OK"));

                // The list still says connected, the machine has gone since.
                Pairing(app, 1)["client"]["connected"] = false;
                // The app still holds the stale connected flag, so it tries to connect, the server
                // refuses, and the error shows with no progress indicator left behind.
                screen = app.Do("back", "row 1", "tap FragmentDeviceDetails_Remote");
                Assert.Contains("activity: MainActivity", screen);
                Assert.Contains("dialog: Error / Cannot remote connect to machine [OK]", screen);
                Assert.DoesNotContain("progress:", screen);
            }
        }

        [Fact]
        public void RemoteConfigSignsInToTheMachinesPageAndCancelClosesTheScreen()
        {
            using (var app = AppSession.Start())
            {
                Details(app, 0);
                // The pairing's web_login holds the user and password that the proxied page
                // accepts; reading them from the server data keeps the test in step with the
                // sample.
                var login = Pairing(app, 0)["web_login"];
                string screen = app.Do("tap FragmentDeviceDetails_Reboot");
                Assert.Contains("activity: RemoteViewActivity", screen);
                // Carriage returns are stripped so that "\n" after the empty title matches with
                // any line ending; the page first opens through /proxy/<uuid>/ with an
                // authorization query and no title yet.
                Assert.Matches(@"web: " + Regex.Escape(app.Server.Url) + @"/proxy/[0-9a-f-]{36}/\?authorization=\S+ title=\n", screen.Replace("\r", ""));
                Assert.Contains("dialog: [Sign-in] [Cancel]", screen);
                Assert.Contains("pcNameEditText: ", screen);

                // A wrong password is asked again.
                screen = app.Do("type pcNameEditText " + login["user"], "type passwlbl wrong", "press Sign-in");
                Assert.Contains("dialog: [Sign-in] [Cancel]", screen);
                Assert.Contains(" title=\n", screen.Replace("\r", ""));

                // The right user and password load the page, whose title becomes the machine's
                // name from the sample data.
                screen = app.Do("type pcNameEditText " + login["user"], "type passwlbl " + login["password"], "press Sign-in");
                Assert.Contains("activity: RemoteViewActivity", screen);
                Assert.Contains(" title=CAT 336F", screen);
                Assert.DoesNotContain("dialog:", screen);

                // Reopening asks for sign-in again; Cancel closes the viewer and returns to the
                // details, which are still shown.
                screen = app.Do("back", "tap FragmentDeviceDetails_Reboot");
                Assert.Contains("dialog: [Sign-in] [Cancel]", screen);
                screen = app.Do("press Cancel");
                Assert.Contains("activity: MainActivity", screen);
                Assert.Contains("FragmentDeviceDetails_Reboot", screen);
                Assert.DoesNotContain("dialog:", screen);
            }
        }
    }
}
