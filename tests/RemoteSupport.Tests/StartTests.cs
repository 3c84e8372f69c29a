/*
 * Checks the first screen after a fresh start, before any sign-in: the default title, five tabs
 * with Devices selected ("*") and all badges at zero, and the Setup tab showing the organisation
 * and desk controls with a "Sign in" button.
 */
using Xunit;

namespace RemoteSupport.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainScreenShowsTitleFiveTabsWithBadgesAndTheSetupTab()
        {
            using (var app = AppSession.Start())
            {
                Assert.Contains("activity: MainActivity", app.Screen);
                Assert.Contains("title_text: Support Desk", app.Screen);
                string[] tabs = { "tab 0 Devices [0]*", "tab 1 Support [0]", "tab 2 Pair [0]", "tab 3 Unpair [0]", "tab 4 Setup" };
                foreach (string tab in tabs) { Assert.Contains(tab, app.Screen); }

                string setup = app.Do("tab 4");
                Assert.Contains("tab 4 Setup*", setup);
                Assert.Contains("FragmentLogin_OrgLabel", setup);
                Assert.Contains("FragmentLogin_OrgClear image=material_manageorgs", setup);
                Assert.Contains("FragmentLogin_DeskButton", setup);
                Assert.Contains("FragmentLogin_OrgButton: Sign in", setup);
            }
        }
    }
}
