/*
 * Checks the Setup tab's sign-in flow: the org button signs in and lists the teams, choosing a
 * team loads its desk and the tab counts, the desk button reloads, and a restart signs in again
 * from saved preferences. Server data is changed between steps so that each reload is visible,
 * such as a new desk key or one pairing fewer. The preferences file is edited directly to age the
 * saved sign-in.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RemoteSupport.Tests
{
    /// <summary>Sign in, choose an organisation and a desk, sign in again by itself.</summary>
    public class SignInTests
    {
        [Fact]
        public void SignInListsTheTeamsToChoose()
        {
            using (var app = AppSession.Start())
            {
                // Signing in from the org button ends on the organisation list, showing every team
                // and a prompt to choose one.
                string s = app.Do("tab 4", "tap FragmentLogin_OrgButton");
                Assert.Contains("activity: OrgActivity", s);
                Assert.Contains("row 0: Northern Quarry", s);
                Assert.Contains("row 1: Southern Roads", s);
                Assert.Contains("toast: Please select an organization", s);
            }
        }

        [Fact]
        public void RefusedCodeShowsTheServicesReasonAndStaysSignedOut()
        {
            // With token_seconds at 0 the code exchange is refused; the app reports this, shows
            // the server's reason and keeps the default title with no team loaded.
            using (var app = AppSession.Start(d => d["token_seconds"] = 0))
            {
                string s = app.Do("tab 4", "tap FragmentLogin_OrgButton");
                Assert.Contains("activity: MainActivity", s);
                Assert.Contains("toast: Selvatro Sign in successful, with error logging into sitelink", s);
                Assert.Contains("code unknown or expired", s);
                Assert.Contains("title: Support Desk", s);
                Assert.DoesNotContain("Northern Quarry", s);
            }
        }

        [Fact]
        public void ChoosingAnOrganisationLoadsItsDeskAndBackWithoutARowChangesNothing()
        {
            using (var app = AppSession.Start())
            {
                // Leaving the list without picking a row keeps the default title and no devices.
                string s = app.Do("tab 4", "tap FragmentLogin_OrgButton", "back");
                Assert.Contains("activity: MainActivity", s);
                Assert.Contains("title: Support Desk", s);
                Assert.Contains("tab 0 Devices [0]", s);
                Assert.DoesNotContain("Northern Quarry", s);

                // Picking the first team loads its desk: the title is the team name, then '#' and
                // the desk key, and each tab badge counts its list.
                s = app.Do("tap FragmentLogin_OrgButton", "row 0", "back");
                Assert.Contains("FragmentLogin_OrgLabel: Northern Quarry", s);
                Assert.Contains("title: Northern Quarry #1001", s);
                foreach (string tab in new[] { "Devices [3]", "Support [2]", "Pair [1]", "Unpair [1]" }) { Assert.Contains(tab, s); }
            }
        }

        [Fact]
        public void ChoosingADeskLoadsItAgain()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                var team = app.Server.Team("1");
                // A new desk key and one pairing fewer on the server show whether the desk was
                // really loaded again.
                team["desk"]["key"] = "1002";
                ((JArray)team["pairings"]).RemoveAt(0);

                string s = app.Do("tap FragmentLogin_DeskButton");
                Assert.Contains("activity: DeskActivity", s);
                Assert.Contains("row 0: Northern Quarry", s);

                // Choosing the desk reloads it: the title takes the new key, and the device count
                // drops from 3 to 2.
                s = app.Do("row 0", "back");
                Assert.Contains("activity: MainActivity", s);
                Assert.Contains("title: Northern Quarry #1002", s);
                Assert.Contains("FragmentLogin_DeskLabel: Northern Quarry", s);
                Assert.Contains("tab 0 Devices [2]", s);
            }
        }

        [Fact]
        public void SecondStartSignsInWithTheSavedTokenAndOrganisation()
        {
            using (var app = AppSession.Start())
            {
                // The second team is chosen and then given team 1's pairings, so its device list
                // is not empty after the restart.
                app.Do("tab 4", "tap FragmentLogin_OrgButton", "row 1", "back");
                app.Server.Team("2")["pairings"] = app.Server.Team("1")["pairings"].DeepClone();

                // The restart comes back signed in to the second team from saved state, with no
                // sign-in step.
                string s = app.Restart();
                Assert.Contains("activity: MainActivity", s);
                Assert.Contains("title: Southern Roads #2001", s);
                Assert.Contains("tab 0 Devices [3]", s);
                Assert.Contains("row 0: Excavator EX12 | CAT 336F | green_circle", s);
            }
        }

        [Fact]
        public void SavedSignInOlderThan27DaysIsDropped()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                // The phone keeps the default shared preferences as <package>_preferences.json in its
                // data folder.
                string file = Path.Combine(app.DataDir, "com.selvatro.remotesupport.android_preferences.json");
                var prefs = JObject.Parse(File.ReadAllText(file));
                // UserInfoTime holds the save time in Unix milliseconds; 28 days back is past the
                // 27-day limit.
                prefs["UserInfoTime"] = DateTimeOffset.UtcNow.AddDays(-28).ToUnixTimeMilliseconds();
                File.WriteAllText(file, prefs.ToString());

                string s = app.Restart();
                Assert.Contains("title: Support Desk", s);
                Assert.Contains("tab 0 Devices [0]", s);
                // Start-up drops the old sign-in and also removes the saved refresh token from the
                // preferences.
                Assert.DoesNotContain("RefreshToken", File.ReadAllText(file));
            }
        }
    }
}
