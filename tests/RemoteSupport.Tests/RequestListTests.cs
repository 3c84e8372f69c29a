/*
 * Covers the Support, Pair and Unpair tabs (1, 2 and 3): listing, details and editing of support
 * requests, and approving or rejecting pair and unpair requests. Held returns the server's live
 * team list, used both to change what the server answers and to check what the app wrote back.
 * AddRequest runs inside the start-up hook, before the app loads anything, to seed a second
 * request copied from the first. In the Pair and Unpair tabs a row command selects a row,
 * support_details_config approves the selection and support_details_connect rejects it; each tab's
 * bracketed badge counts what remains, and "*" marks the tab shown.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RemoteSupport.Tests
{
    /// <summary>Support requests (list, details, edit), pair and unpair requests.</summary>
    public class RequestListTests
    {
        /// <summary>
        /// Team "1"'s JSON array named list, held by the server; changes to it are seen on the
        /// app's next load.
        /// </summary>
        static JArray Held(AppSession app, string list)
        {
            return (JArray)app.Server.Team("1")[list];
        }

        /// <summary>
        /// Appends a deep copy of the list's first entry after change edits it, so the new request
        /// keeps every other field while the first stays untouched; the list must already hold at
        /// least one entry.
        /// </summary>
        static void AddRequest(JObject d, string list, Action<JObject> change)
        {
            var requests = (JArray)d["teams"][0][list];
            var copy = (JObject)requests[0].DeepClone();
            change(copy);
            requests.Add(copy);
        }

        [Fact]
        public void SupportListShowsColumnsAndConnectionAndRefreshShowsTheServicesChange()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 1");
                // Each row shows status, priority, message and whether the request's machine is
                // connected, read from its pairing's client.
                Assert.Contains("row 0: OPEN | HIGH | Blade control not responding | remote_connected", s);
                Assert.Contains("row 1: PROGRESSING | NORMAL | Please load the new design file | remote_connected", s);

                // Neither server change is visible until the refresh tap reloads the list; the
                // second row then shows the new message and a disconnected machine.
                Held(app, "support_requests")[1]["message"] = "Design file loaded?";
                Held(app, "pairings")[1]["client"]["connected"] = false;
                s = app.Do("tap top_selection_4");
                Assert.Contains("row 1: PROGRESSING | NORMAL | Design file loaded? | disconnected", s);
            }
        }

        [Fact]
        public void SupportDetailsShowTheRequestAndOnlyTheButtonsItsMachineOffers()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                string s = app.Do("tab 1", "row 0");
                // Expected detail rows in order; times are formatted as local short date-time
                // ("g"), so the test holds in any time zone and culture.
                string[] rows = { "Connected | Yes", "Status | OPEN", "Priority | HIGH", "Client Name | Excavator EX12", "Machine | CAT 336F",
                    "Conn. Start | " + DateTimeOffset.FromUnixTimeMilliseconds(1735722000000).ToLocalTime().DateTime.ToString("g"),
                    "Conn. End | " + DateTimeOffset.FromUnixTimeMilliseconds(1735635600000).ToLocalTime().DateTime.ToString("g"),
                    "Message | Blade control not responding", "Site | North pit", "Operator | J. Smith" };
                // Rows are matched by index, so each label must sit at its position.
                for (int i = 0; i < rows.Length; i++) { Assert.Contains("row " + i + ": " + rows[i], s); }
                // Row 0's machine offers config, replay and connect, each drawn with its image.
                Assert.Contains("support_details_config image=settings", s);
                Assert.Contains("support_details_replay image=replay_session", s);
                Assert.Contains("support_details_connect image=new_connect_session", s);

                // Row 1's machine lacks replay, so that button is not shown at all.
                s = app.Do("back", "row 1");
                Assert.Contains("row 3: Client Name | Dozer D6", s);
                Assert.Contains("support_details_connect image=", s);
                Assert.DoesNotContain("support_details_replay", s);
            }
        }

        [Fact]
        public void EditedRequestReachesTheServiceAndTheList()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                // The config button in the details opens the edit screen, filled with the
                // request's status and message.
                string s = app.Do("tab 1", "row 0", "tap support_details_config");
                Assert.Contains("activity: SupportRequestEditActivity", s);
                Assert.Contains("edit_new: New [x]", s);
                Assert.Contains("edit_description: Blade control not responding", s);

                // Checking resolved, replacing the text and applying returns to the list, which
                // shows the new status and message; the server holds both.
                s = app.Do("check edit_resolved", "type edit_description Fixed blade", "tap edit_apply");
                Assert.Contains("activity: MainActivity", s);
                Assert.Contains("row 0: RESOLVED | HIGH | Fixed blade", s);
                var held = Held(app, "support_requests")[0];
                Assert.Equal("RESOLVED", (string)held["status"]);
                Assert.Equal("Fixed blade", (string)held["message"]);
            }
        }

        [Fact]
        public void RequestsWhoseMachineCameWithoutAClientStillList()
        {
            // Removing client from pairings 1 and 2 must not break the lists: the request on
            // pairing 1 shows as disconnected, and the unpair request still lists its time.
            using (var app = AppSession.Start(d => {
                ((JObject)d["teams"][0]["pairings"][1]).Remove("client");
                ((JObject)d["teams"][0]["pairings"][2]).Remove("client");
            }))
            {
                app.SignIn();
                string s = app.Do("tab 1");
                Assert.Contains("row 1: PROGRESSING | NORMAL | Please load the new design file | disconnected", s);
                s = app.Do("tab 3");
                Assert.Contains("row 0: " + DateTimeOffset.FromUnixTimeMilliseconds(1735894800000).ToLocalTime().DateTime.ToString("g"), s);
            }
        }

        [Fact]
        public void PairRequestsApproveAddsTheDeviceRejectRemovesOnlyTheRequest()
        {
            // The added pair request gets its own uuid and a client of its own, so approving one
            // request and rejecting the other can be told apart.
            using (var app = AppSession.Start(d => AddRequest(d, "pair_requests", r => {
                r["uuid"] = "7c3d0001-0000-4000-8000-000000000002";
                r["client"]["uuid"] = "c1a00001-0000-4000-8000-000000000005";
                r["client"]["name"] = "Roller R2";
            })))
            {
                app.SignIn();
                // With nothing selected, approving changes nothing: the badge and the server both
                // still count two.
                string s = app.Do("tab 2", "tap support_details_config");
                Assert.Contains("tab 2 Pair [2]*", s);
                Assert.Equal(2, Held(app, "pair_requests").Count);

                // Selecting a row marks it [x] and shows the bottom selection bar; top_selection_4
                // clears both.
                s = app.Do("row 0");
                Assert.Contains("row 0: Compactor CS56 | CAT CS56B | " + DateTimeOffset.FromUnixTimeMilliseconds(1735808400000).ToLocalTime().DateTime.ToString("g") + " [x]", s);
                Assert.Contains("bottom_selection", s);
                s = app.Do("tap top_selection_4");
                Assert.DoesNotContain("[x]", s);
                Assert.DoesNotContain("bottom_selection", s);

                // Approving row 0 adds its device (3 to 4) and leaves one pair request.
                s = app.Do("row 0", "tap support_details_config");
                Assert.Contains("tab 0 Devices [4]", s);
                Assert.Contains("tab 2 Pair [1]*", s);
                Assert.Contains("row 0: Roller R2", s);

                // Rejecting the remaining request removes only the request: devices stay at 4, and
                // the server's pairings hold the approved client but not the rejected one.
                s = app.Do("row 0", "tap support_details_connect");
                Assert.Contains("tab 2 Pair [0]*", s);
                Assert.Contains("tab 0 Devices [4]", s);
                Assert.Empty(Held(app, "pair_requests"));
                Assert.Contains(Held(app, "pairings"), p => (string)p["client"]["name"] == "Compactor CS56");
                Assert.DoesNotContain(Held(app, "pairings"), p => (string)p["client"]["name"] == "Roller R2");

                s = app.Do("tab 0");
                // The approved device appears as the fourth row with a green circle.
                Assert.Contains("row 3: Compactor CS56 | CAT CS56B | green_circle", s);
            }
        }

        [Fact]
        public void UnpairRequestsApproveRemovesTheDeviceRejectKeepsIt()
        {
            // The second unpair request targets a different pairing from the first, so the approve
            // and reject outcomes can be told apart.
            using (var app = AppSession.Start(d => AddRequest(d, "unpair_requests", r => {
                r["uuid"] = "8d4e0001-0000-4000-8000-000000000002";
                r["pairing_uuid"] = "0b6c1f5e-3a2d-4c8e-9f10-11a2b3c4d502";
            })))
            {
                app.SignIn();
                // Approving with nothing selected leaves both unpair requests and all three
                // pairings.
                string s = app.Do("tab 3", "tap support_details_config");
                Assert.Contains("tab 3 Unpair [2]*", s);
                Assert.Equal(3, Held(app, "pairings").Count);

                s = app.Do("row 0", "tap top_selection_4");
                Assert.DoesNotContain("[x]", s);
                Assert.DoesNotContain("bottom_selection", s);

                // Approving row 0 removes its device (3 to 2); the remaining request is the one
                // for the second pairing.
                s = app.Do("row 0", "tap support_details_config");
                Assert.Contains("tab 0 Devices [2]", s);
                Assert.Contains("row 0: Dozer D6", s);
                // Rejecting that request keeps its device: the server still holds the first two
                // pairings, in order.
                s = app.Do("row 0", "tap support_details_connect");
                Assert.Contains("tab 3 Unpair [0]*", s);
                Assert.Contains("tab 0 Devices [2]", s);
                Assert.Empty(Held(app, "unpair_requests"));
                Assert.Equal(new[] { "Excavator EX12", "Dozer D6" }, Held(app, "pairings").Select(p => (string)p["client"]["name"]));

                // The removed device is gone from the list, and the kept one stays at row 1.
                s = app.Do("tab 0");
                Assert.DoesNotContain("Grader G14", s);
                Assert.Contains("row 1: Dozer D6", s);
            }
        }
    }
}
