/*
 * Drives the Players, Groups and Locations pages through the host's text commands. PlayersSteps is
 * the shared toolkit: Run chains commands and closes achievement popups, Seeded completes the
 * import of the sample plays file, other helpers replay page flows for adding players, recording
 * plays, buying premium and exporting, and Rows reads list rows off a rendered screen. BuyPremium
 * swaps the process-wide billing and Export installs a share capture. Both undo their change in a
 * finally block so later tests start clean. Assertions check both the screen text and App.Database
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelveRa.Host;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>
    /// Steps the players tests share. Data/Players/plays.json holds three plays of Azul in March
    /// 2025: the 1st at Home (Alice 30 wins, Bob 20), the 5th at Home (Alice 10, Bob 25 wins) and
    /// the 9th (Alice 40 wins, Bob 5, Dave 10).
    /// </summary>
    static class PlayersSteps
    {
        public static string DataFile(string name) => Boot.DataFile("Players", name);

        /// <summary>Runs the commands in turn, closing each achievement popup that opens, and
        /// returns the last screen. A command the host cannot carry out fails the test.</summary>
        public static string Run(HostApp host, params string[] commands)
        {
            // Stays null when no commands are given.
            string screen = null;
            foreach (string command in commands)
            {
                screen = host.Run(command);
                // The failure message carries the command and the screen, so a broken step can be
                // read straight from the test output.
                Assert.False(screen.StartsWith("Error:"), command + "\n" + screen);
                // Closing the popup makes the next command act on the page underneath, and the
                // screen returned is the one shown after OK.
                if (screen.Contains("-- Popup AchievementsUnlocked --"))
                    screen = host.Run("tap OK");
            }
            return screen;
        }

        /// <summary>Starts the app with plays.json and steps through its import.</summary>
        public static HostApp Seeded()
        {
            // Starting with an incoming file opens the app on its import flow.
            var host = Boot.Start(DataFile("plays.json"));
            // Each command answers the import's next prompt in order. If the import changes its
            // prompts or buttons, every test that starts from Seeded breaks.
            Run(host, "tap Next", "answer Yes", "tap Next", "tap Import", "answer OK");
            return host;
        }

        /// <summary>
        /// Returns the Players list as shown after the save.
        /// </summary>
        public static string AddPlayer(HostApp host, string name) =>
            Run(host, "menu Players", "tap \"New Player\"", "type \"Player Name\" " + name, "tap Save");

        /// <summary>Records a play of the first game today with exactly these players and scores,
        /// as the play page does.</summary>
        public static string RecordPlay(HostApp host, params (string Name, int Score)[] scores)
        {
            // Row 1 is the first game in the picker. The chooser then opens for that play.
            string screen = Run(host, "menu Summary", "tap \"Start Play...\"", "row listView 1", "tap \"Choose Players\"");
            // The chooser starts from the last play's players and lists the ticked ones first.
            for (int step = 0; step < 10; step++)
            {
                // Finds the first row whose ticked state disagrees with the wanted names; a row
                // counts as ticked when "[Button" follows the name. For example, if Alice and Bob
                // are ticked but only Alice is wanted, Bob's row is found and tapped. The pattern
                // takes a single-word name.
                var wrong = Regex.Matches(screen, @"^  (\d+)\. (\w+)(.*)$", RegexOptions.Multiline)
                    .FirstOrDefault(row => scores.Any(s => s.Name == row.Groups[2].Value) != row.Groups[3].Value.Contains("[Button"));
                // The loop ends once no row disagrees, or after ten taps.
                if (wrong == null)
                    break;
                // The list is scanned again after every tap because ticked rows move to the top
                // and the row numbers shift.
                screen = Run(host, "row listView " + wrong.Groups[1].Value);
            }
            screen = Run(host, "back");
            foreach (var (name, score) in scores)
                screen = Run(host, "type #" + Regex.Match(screen, "Label: \"" + name + "\"\\r?\\n#(\\d+) Entry").Groups[1].Value + " " + score);
            return Run(host, "tap Save");
        }

        /// <summary>Buys premium with a billing that answers paid, as the premium page does, and
        /// puts the store's billing back.</summary>
        public static void BuyPremium(HostApp host)
        {
            // The store's billing is kept so it can be put back whatever happens.
            var store = CrossInAppBilling.Current;
            CrossInAppBilling.Current = new PaidBilling();
            try
            {
                // The purchase is async and runs on the host's loop. Running the loop until idle
                // lets it finish before IsPremium is checked.
                host.Loop.Post(async () => await App.MakePurchase("PremiumPage"));
                host.Loop.RunUntilIdle();
            }
            finally
            {
                // Restored even when the purchase throws, so later tests see the original billing.
                CrossInAppBilling.Current = store;
            }
            Assert.True(App.IsPremium);
        }

        /// <summary>
        /// Connecting always succeeds, and every purchase comes back Purchased for the product
        /// asked for.
        /// </summary>
        sealed class PaidBilling : IInAppBilling
        {
            public Task<bool> ConnectAsync() => Task.FromResult(true);

            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload) =>
                Task.FromResult(new InAppBillingPurchase { State = PurchaseState.Purchased, ProductId = productId, PurchaseToken = "test" });

            public Task DisconnectAsync() => Task.CompletedTask;
        }

        /// <summary>Runs the commands of an export and returns the one file handed to the share
        /// sheet.</summary>
        public static JObject Export(HostApp host, params string[] commands)
        {
            // Every share request goes into this list until the handler is cleared.
            var shared = Boot.CaptureShares();
            try { Run(host, commands); }
            finally { Share.Handler = null; }
            // Exactly one share is expected, and it must be a file.
            var file = Assert.IsType<ShareFileRequest>(Assert.Single(shared));
            return JObject.Parse(File.ReadAllText(file.File.FullPath));
        }

        /// <summary>The rows of the list named on screen, e.g. "Alice | 2 | 50% | 1", or of the
        /// unnamed one: the Players page's tabs show no names, so its lists are "#3" (players) and
        /// "#2" (groups).</summary>
        public static string[] Rows(string screen, string list = null) =>
            screen.Split('\n').SkipWhile(l => list == null ? !Regex.IsMatch(l, @"^#\d+ List( \w+)?\r?$") : !l.Contains("List " + list)).Skip(1).TakeWhile(l => l.StartsWith("  "))
                .Select(l => Regex.Match(l, @"^\s+\d+\. (.*?)\r?$")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();
    }

    /// <summary>Players, player groups and locations, each run from the start as a user
    /// would.</summary>
    public class PlayersTests
    {
        [Fact]
        public void AddPlayer_FromPlayersPageAndPlayChooser_RefusesAnEmptyName()
        {
            // Starts on an empty data folder, with no players.
            var host = Boot.Start();
            string screen = PlayersSteps.Run(host, "menu Players", "tap \"New Player\"", "tap Save");
            // Saving with no name raises the "No Name" alert instead of saving.
            Assert.Contains("-- Alert: No Name", screen);
            screen = PlayersSteps.Run(host, "answer OK", "type \"Player Name\" Alice", "tap Save");
            // A player with no plays shows the placeholder last-play text.
            Assert.Equal(new[] { "Alice | Last Play: 1 Jan 01" }, PlayersSteps.Rows(screen));

            // Creates a game so a play can be started. "New Player" in the chooser asks for a
            // name, and the answer is Bob.
            screen = PlayersSteps.Run(host, "menu Games", "tap \"New Game\"", "type Title Azul", "tap Save",
                "menu Summary", "tap \"Start Play...\"", "row listView 1", "tap \"Choose Players\"", "tap \"New Player\"", "answer Bob");
            // The player made while choosing is saved and ticked for the play.
            Assert.Contains("Bob | [Button: \"1\"]", screen);
            // Both players are in the database. The names are sorted so the check does not depend
            // on storage order.
            Assert.Equal(new[] { "Alice", "Bob" }, App.Database.GetPlayers().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void AddPlayer_FromTheSingleSelectPageOfAShareImport_MapsTheImportedPlayerToIt()
        {
            // The import is left unfinished. "row list 1" opens the choice of a local player for
            // the first imported player.
            var host = Boot.Start(PlayersSteps.DataFile("plays.json"));
            string screen = PlayersSteps.Run(host, "tap Next", "answer Yes", "row list 1", "tap \"New Player\"", "type \"Player Name\" Alicia", "tap Save");
            // The new player is listed on that page at once, ready to be picked.
            Assert.Equal(new[] { "Alicia | Last Play: 1 Jan 01" }, PlayersSteps.Rows(screen, "listViewPlayers"));
            screen = PlayersSteps.Run(host, "row listViewPlayers 1");
            // The import row now pairs the imported name with the chosen local player. It shows no
            // plays because nothing has been imported yet.
            Assert.Contains("1. Alice | Alicia | Plays: 0", screen);
        }

        [Fact]
        public void EditAndDeletePlayer_SavesNameUsernameAndIsMe_AndDeletesAnUnplayedPlayer()
        {
            var host = PlayersSteps.Seeded();
            string screen = PlayersSteps.AddPlayer(host, "Carol");
            // The seeded file brings three players, so Carol is the fourth row.
            Assert.Equal("Carol | Last Play: 1 Jan 01", PlayersSteps.Rows(screen)[3]);
            // Carol has no plays, so she can be deleted after confirming.
            screen = PlayersSteps.Run(host, "row #3 4", "tap Delete", "answer Yes");
            Assert.DoesNotContain("Carol", screen);
            Assert.Null(App.Database.GetPlayer("Carol"));

            // Fields #1, #2 and #3 are the name, the username and the IsMe switch.
            screen = PlayersSteps.Run(host, "row #3 1", "tap Edit", "type #1 Alicia", "type #2 alice_bgg", "toggle #3", "tap Save");
            Assert.StartsWith("== Alicia ==", screen);
            var alicia = App.Database.GetPlayer("Alicia");
            Assert.Equal(("alice_bgg", true), (alicia.BGGUsername, alicia.IsMe));
        }

        [Fact]
        public void PlayerStatistics_AreScopedToThePlayer_WithPlayedWithAndTheirPlays()
        {
            var host = PlayersSteps.Seeded();
            // Row 3 is Dave, who appears in only one of the seeded plays.
            string screen = PlayersSteps.Run(host, "menu Players", "row #3 3");
            Assert.StartsWith("== Dave ==", screen);
            Assert.Matches("Label: \"Plays\"\\r?\\nLabel: \"1\"", screen);
            // The "Played With" chart lists the players from Dave's play.
            Assert.Contains("\"Played With\" | axis Bottom: Alice, Bob", screen);

            screen = PlayersSteps.Run(host, "tab Games", "tap \"View Plays\"");
            // "View Plays" lists only Dave's play.
            Assert.Single(PlayersSteps.Rows(screen, "listView"));
            Assert.Contains("09 March 2025", screen);
        }

        [Fact]
        public void PlayerGames_HighScoreHeader_SortsByTheBestScoreEachWay()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            DateTime day = new DateTime(2025, 3, 1, 19, 0, 0);
            // Three games with one win each, scoring 12, 9 and 15, so the best-score sort can be
            // checked both ways.
            Seed.Play(Seed.Game("Azul"), day, (alice, 12, true));
            Seed.Play(Seed.Game("Brass"), day, (alice, 9, true));
            Seed.Play(Seed.Game("Catan"), day, (alice, 15, true));
            string screen = PlayersSteps.Run(host, "menu Players", "row #3 1", "tab Games");
            // Finds the header's control id from its image instead of hard-coding it.
            string header = Regex.Match(screen, @"(#\d+) Image \(tap\): PB\.png").Groups[1].Value;

            screen = PlayersSteps.Run(host, "tap " + header);
            // The first tap sorts from highest best (15, 12, 9) and the second from lowest. The
            // title is the second column.
            Assert.Equal(new[] { "Catan", "Azul", "Brass" }, PlayersSteps.Rows(screen, "gridPlays").Select(r => r.Split(" | ")[1]));
            screen = PlayersSteps.Run(host, "tap " + header);
            Assert.Equal(new[] { "Brass", "Azul", "Catan" }, PlayersSteps.Rows(screen, "gridPlays").Select(r => r.Split(" | ")[1]));
        }

        [Fact]
        public void ExportPlayersPlays_AllDates_WritesTheirPlaysAndWhatTheyUse()
        {
            var host = PlayersSteps.Seeded();
            // Exports Dave's plays over all dates.
            var share = PlayersSteps.Export(host, "menu Players", "row #3 3", "tap share.png", "toggle All", "tap OK");
            Assert.Equal(1, (int)share["Type"]);
            // Only the play Dave took part in is written.
            Assert.Equal(new[] { "2025-03-09 19:00" }, share["Plays"].Select(p => (string)p["Date"]));
            // Every player of that play is written, including those who are not the exported
            // player.
            Assert.Equal(new[] { "Alice", "Bob", "Dave" }, share["Players"].Select(p => (string)p["Name"]).OrderBy(n => n));
            Assert.Equal("Azul", (string)share["Games"].Single()["Title"]);
        }
    

        [Fact]
        public void PlayerGroups_Unpaid_TheGroupsTabShowsThePremiumGateAndNoGroups()
        {
            var host = PlayersSteps.Seeded();
            // The group is stored directly, skipping the page's gate, so the test can show that an
            // unpaid user is not shown it.
            new ObjectGroup(ObjectGroup.enGroupType.Player) { Name = "Family" }.Save(App.Database.GetPlayers().Cast<Base>().ToList());
            string screen = PlayersSteps.Run(host, "menu Players", "tab Groups");
            Assert.Contains("Player groups is a premium only feature.", screen);
            Assert.Contains("Button: \"Get Premium\"", screen);
            Assert.DoesNotContain("Family", screen);
            // The gate keeps the New Group button from being tapped: the host reports it as
            // covered.
            Assert.Contains("is covered", host.Run("tap \"New Group\""));
        }

        [Fact]
        public void PlayerGroups_Premium_CreateChooseEditAndDelete()
        {
            var host = Boot.Start();
            // Premium comes first because groups are gated behind it.
            PlayersSteps.BuyPremium(host);
            PlayersSteps.AddPlayer(host, "Alice");
            PlayersSteps.AddPlayer(host, "Bob");
            string screen = PlayersSteps.Run(host, "tab Groups", "tap \"New Group\"", "tap Save");
            Assert.Contains("-- Alert: No Name", screen);
            screen = PlayersSteps.Run(host, "answer OK", "type entryName Family", "row listView 1", "tap Save");
            // A group with only one ticked player is refused.
            Assert.Contains("-- Alert: Not Enough Players", screen);
            // A player made from the group page is listed there to be ticked.
            screen = PlayersSteps.Run(host, "answer OK", "tap \"New Player\"", "type \"Player Name\" Carol", "tap Save");
            // Alice, Bob and the newly made Carol.
            Assert.Equal(3, PlayersSteps.Rows(screen, "listView").Length);
            // Ticks Bob alongside Alice, who was ticked before.
            screen = PlayersSteps.Run(host, "row listView 2", "tap Save");
            Assert.Equal(new[] { "Family | Alice, Bob" }, PlayersSteps.Rows(screen));

            PlayersSteps.Run(host, "menu Games", "tap \"New Game\"", "type Title Azul", "tap Save", "menu Summary", "tap \"Start Play...\"", "row listView 1");
            screen = PlayersSteps.Run(host, "tap \"Choose Players\"", "tap Groups", "row listViewGroups 1");
            // Picking the group ticks its members, Alice and Bob, and leaves Carol unticked.
            Assert.Equal(new[] { true, true, false }, PlayersSteps.Rows(screen, "listView").Select(r => r.Contains("[Button")));

            // Taking out the member whose row stands for the group, then editing the group again.
            screen = PlayersSteps.Run(host, "menu Players", "row #2 1", "tap Edit", "row listView 1", "row listView 3", "type entryName Friends", "tap Save", "back");
            // Tapping row 1 unticks Alice and tapping row 3 ticks Carol, so the group becomes Bob
            // and Carol.
            Assert.Equal(new[] { "Friends | Bob, Carol" }, PlayersSteps.Rows(screen));
            screen = PlayersSteps.Run(host, "row #2 1", "tap Edit", "row listView 1", "type entryName Club", "tap Save", "back");
            var group = Assert.Single(PlayersSteps.Rows(screen));
            // Tapping row 1 again ticks Alice back, giving all three. The names are sorted because
            // the check does not fix their order.
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, group.Substring("Club | ".Length).Split(", ").OrderBy(n => n));

            screen = PlayersSteps.Run(host, "row #2 1", "tap Delete", "answer Yes");
            // With the last group gone, the page shows its empty-state text.
            Assert.Contains("Players can be assigned to groups", screen);
            Assert.Empty(App.Database.GetPlayerGroups());
        }

        [Fact]
        public void HeadToHead_ExactForAGroup_AndAnyOfThePlayersFromMostWins_ByGameWithTheirOwnBest()
        {
            var host = PlayersSteps.Seeded();
            PlayersSteps.BuyPremium(host);
            // The group is Family, made of rows 1 and 2, Alice and Bob.
            string screen = PlayersSteps.Run(host, "menu Players", "tab Groups", "tap \"New Group\"", "type entryName Family", "row listView 1", "row listView 2", "tap Save", "row #2 1");
            // Only the two plays of Alice and Bob alone count: one win each.
            Assert.Equal(new[] { "Alice | 2 | 50% | 1", "Bob | 2 | 50% | 1" }, PlayersSteps.Rows(screen, "stackGroupStats").Select(r => string.Join(" | ", r.Split(" | ").Take(4))));

            screen = PlayersSteps.Run(host, "menu Summary", "tap \"Most Wins: \"");
            Assert.StartsWith("== Player Stats ==", screen);
            // This view counts every play that had any of the players. Alice won 2 of 3 plays
            // (66.7, shown as 67%), Bob 1 of 3 (33%) and Dave 0 of 1.
            Assert.Equal(new[] { "Alice | 3 | 67% | 2", "Bob | 3 | 33% | 1", "Dave | 1 | 0% | 0" }, PlayersSteps.Rows(screen, "stackGroupStats").Select(r => string.Join(" | ", r.Split(" | ").Take(4))));

            // By game, each player's Azul row shows that player's own best.
            screen = PlayersSteps.Run(host, "tap btnViewBy", "answer Players+Games");
            // The last column is the best score, and the rows come highest first: Alice 40, Bob
            // 25, Dave 10.
            Assert.Equal(new[] { "Azul | 40", "Azul | 25", "Azul | 10" }, PlayersSteps.Rows(screen, "stackGroupStats").Select(r => r.Split(" | ")[0] + " | " + r.Split(" | ").Last()));
        }

        [Fact]
        public void Locations_AddSearchSortRenameDelete_AndTheirStatistics()
        {
            var host = PlayersSteps.Seeded();
            // The second new location is answered with no name, which raises "No Name".
            string screen = PlayersSteps.Run(host, "menu Locations", "tap \"New Location\"", "answer Cafe", "tap \"New Location\"", "answer");
            Assert.Contains("-- Alert: No Name", screen);
            screen = PlayersSteps.Run(host, "answer OK", "tap baseline_sort_white_18dp.png", "answer Alphabetical");
            // Cafe has no plays. Home has the two seeded plays that took place there.
            Assert.Equal(new[] { "Cafe | Last Play: 1 Jan 01", "Home | Plays: 2 | Last Play: 5 Mar 25" }, PlayersSteps.Rows(screen, "listView"));
            // A search only shows its result after the list's timer fires, so it goes through
            // RunSearch.
            screen = Boot.RunSearch(host, "type searchBar caf");
            Assert.Equal(new[] { "Cafe | Last Play: 1 Jan 01" }, PlayersSteps.Rows(screen, "listView"));

            screen = PlayersSteps.Run(host, "row listView 1", "tap Edit", "answer Bar");
            Assert.StartsWith("== Bar ==", screen);
            PlayersSteps.Run(host, "tap Delete", "answer Yes");
            // Deleting the renamed location leaves only Home.
            Assert.Equal(new[] { "Home" }, App.Database.GetLocations().Select(l => l.Name));

            // Clearing the search brings Home back as row 1.
            screen = Boot.RunSearch(host, "type searchBar");
            screen = PlayersSteps.Run(host, "row listView 1");
            Assert.StartsWith("== Home ==", screen);
            Assert.Matches("Label: \"Plays\"\\r?\\nLabel: \"2\"", screen);
        }
    }
}
