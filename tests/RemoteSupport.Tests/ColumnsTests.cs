/*
 * Checks each of the four list tabs in turn. Dragging the third field to the top in the column
 * editor must make it the first column of that list, saving one list's order must leave the other
 * lists' orders alone, and every order, both in the list and in its editor, must come back after a
 * new start of the app. Lists gives, per tab, its columns button and a pattern for the expected
 * first row.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RemoteSupport.Tests
{
    public class ColumnsTests
    {
        // tab, its columns button, what row 0 of the list looks like with the new first column
        static readonly string[][] Lists =
        {
            new[] { "0", "FragmentDevices_Columns", "^c1a00001-0000-4000-8000-000000000001 \\| Excavator EX12 \\| green_circle$" },
            new[] { "1", "top_selection_3", "^Blade control not responding \\| OPEN \\| HIGH \\|" },
            new[] { "2", "top_selection_3", "^\\S+ \\S+ \\| Compactor CS56 \\| CAT CS56B$" },
            new[] { "3", "top_selection_3", "^\\S+ \\S+ \\| Grader G14 \\| CAT 14M$" },
        };

        /// <summary>
        /// Keeps the text after the first ': ' of each line that begins with 'row ', so 'row 0: A |
        /// B' gives 'A | B'.
        /// </summary>
        static List<string> Rows(string screen)
        {
            return screen.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("row ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToList();
        }

        [Fact]
        public void DraggedColumnLeadsEachListAndIsKeptForTheDeskAfterANewStart()
        {
            using (var app = AppSession.Start())
            {
                app.SignIn();
                var orders = new List<List<string>>();
                foreach (var list in Lists)
                {
                    List<string> before = Rows(app.Do("tab " + list[0]));
                    // The first row must not match beforehand, so the later match shows that the
                    // drag caused it.
                    Assert.DoesNotMatch(list[2], before[0]);

                    string screen = app.Do("tap " + list[1]);
                    Assert.Contains("activity: ColumnPrefsActivity", screen);
                    List<string> fields = Rows(screen);
                    // Dragging row 2 to row 0 shifts the first two rows down one: [a, b, c, d]
                    // becomes [c, a, b, d].
                    var moved = new List<string> { fields[2], fields[0], fields[1] }.Concat(fields.Skip(3)).ToList();
                    Assert.Equal(moved, Rows(app.Do("drag 2 0")));
                    orders.Add(moved);

                    screen = app.Do("back");
                    Assert.Contains("activity: MainActivity", screen);
                    Assert.Matches(list[2], Rows(screen)[0]);
                }
                // Saving one list's order kept the others'.
                for (int i = 0; i < Lists.Length; i++)
                {
                    Assert.Matches(Lists[i][2], Rows(app.Do("tab " + Lists[i][0]))[0]);
                }

                // Restart keeps the phone's data folder, so the orders below must come back from
                // the saved preferences.
                app.Restart();
                for (int i = 0; i < Lists.Length; i++)
                {
                    Assert.Matches(Lists[i][2], Rows(app.Do("tab " + Lists[i][0]))[0]);
                    Assert.Equal(orders[i], Rows(app.Do("tap " + Lists[i][1])));
                    Assert.Contains("activity: MainActivity", app.Do("back"));
                }
            }
        }
    }
}
