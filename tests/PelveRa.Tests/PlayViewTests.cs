/*
 * Tests viewing, sharing and importing plays through the host, mostly starting from the same share
 * file imported at launch. Small helpers turn screen text into data: Plays reads the grouped play
 * list as day and game, RowOf finds a row's number by its text so later commands can tap it, and
 * Describe flattens a stored play into one comparable string. Export tests capture the share
 * request instead of showing a sheet, then feed the exported file to a second app. The import
 * tests walk the same wizard with new, remembered and unusable files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PelveRa.Host;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>
    /// Viewing, sharing and importing plays. Most tests start from
    /// Data/PlayView/plays.json, imported as a file given at the start: Azul on the 1st (Alice 12,
    /// Bob 7, Home, a comment) and 5th (Alice 9, Bob 15, Home, synced to BGG), Catan on the 3rd
    /// (Alice, Bob, Carol with roles, Cafe, the Seafarers expansion) and 7th (Alice, Carol, Home),
    /// all in March 2025.
    /// </summary>
    public class PlayViewTests
    {
        /// <summary>
        /// Data files sit under the PlayView folder of the tests' data.
        /// </summary>
        static string DataFile(string name) => Boot.DataFile("PlayView", name);

        /// <summary>Starts the app with plays.json and steps through its import.</summary>
        static HostApp Seeded()
        {
            var host = Boot.Start(DataFile("plays.json"));
            // The commands follow the wizard in order: go on, confirm the import, pass the players
            // page, import from the locations page, accept the result alert, and tap OK on the
            // summary page.
            foreach (string command in new[] { "tap Next", "answer Yes", "tap Next", "tap Import", "answer OK", "tap OK" })
                host.Run(command);
            return host;
        }

        /// <summary>The play rows of the list on screen, each as "day Game" (e.g. "07 Catan").</summary>
        static List<string> Plays(string screen)
        {
            var plays = new List<string>();
            string day = null;
            // Rows are read only from the lines after the "List listView" header that keep its
            // two-space indent; the first line without the indent ends the list.
            foreach (string line in screen.Split('\n').SkipWhile(l => !l.Contains("List listView")).Skip(1).TakeWhile(l => l.StartsWith("  ")))
            {
                // A date heading gives its two-digit day, which is carried onto every row below it
                // until the next heading.
                if (line.StartsWith("  -- "))
                    day = line.Substring(5, 2);
                else if (Regex.Match(line, @"^  \d+\. ([^|]+) \|") is Match row && row.Success)
                    plays.Add(day + " " + row.Groups[1].Value);
            }
            return plays;
        }

        /// <summary>The number of the list row on screen that starts with text.</summary>
        static string RowOf(string screen, string text) => Regex.Match(screen, @"(\d+)\. " + Regex.Escape(text) + " \\|").Groups[1].Value;

        /// <summary>A play as the app holds it: game, date, location, expansions, comments and each
        /// player's score, win and roles.</summary>
        static string Describe(Play play)
        {
            // Related data is loaded first so the names, expansions and roles below are filled in.
            play.LoadData();
            // Players are ordered by name so the string does not depend on stored order, and "
            // won" and roles appear only when set.
            return play.GameTitle + " " + play.Date + " " + play.LocationName + " +" + string.Join(",", play.ExpansionPlays.Select(e => e.Game.Title)) + " \"" + play.Comments + "\": "
                + string.Join("; ", play.PlayerScores.OrderBy(ps => ps.Player.Name).Select(ps => ps.Player.Name + " " + ps.TotalScore + (ps.Victory ? " won" : "") + (ps.Roles.IsNullOrEmpty() ? "" : " " + string.Join(",", ps.Roles.Select(r => r.Name)))));
        }

        // The plays page: its list, search and filters, and the plays of one game, player or location.
        [Fact]
        public void PlaysPage_ListsPlaysGroupedByDateNewestFirst()
        {
            var host = Seeded();
            string screen = host.Run("menu Plays");
            Assert.Equal(new[] { "07 Catan", "05 Azul", "03 Catan", "01 Azul" }, Plays(screen));
            Assert.Contains("-- 07 March 2025", screen);
            // The winner's name is the one wrapped in markup in the row.
            Assert.Contains("3. Catan | Cafe | 1 | Alice, Bob, <font color='#67B7DC'><strong>Carol</strong></font>", screen);
            // The host's loop records errors raised while running commands, and none may occur.
            Assert.Empty(host.Loop.Errors);
        }

        /// <summary>
        /// Search matches the location name, the not-synced filter drops the one synced play, and
        /// the expansions filter keeps the only play that has one.
        /// </summary>
        [Theory]
        [InlineData("type searchBar cafe", new[] { "03 Catan" })]
        [InlineData("toggle #5", new[] { "07 Catan", "03 Catan", "01 Azul" })] // Not Synced to BGG
        [InlineData("toggle #6", new[] { "03 Catan" })] // Has Expansions
        public void SearchAndFilters_NarrowTheList(string command, string[] expected)
        {
            var host = Seeded();
            host.Run("menu Plays");
            host.Run("tap expandImg");
            // Typed searches go through the host's search runner, and other commands go straight
            // to Run.
            Assert.Equal(expected, Plays(command.StartsWith("type") ? Boot.RunSearch(host, command) : host.Run(command)));
        }

        /// <summary>
        /// Any keeps plays with a chosen player, and All keeps plays with every chosen player. Only
        /// keeps plays whose players are all among those chosen, and Exact keeps plays with exactly
        /// the chosen set.
        /// </summary>
        [Theory]
        [InlineData("Any", new[] { "Carol" }, new[] { "07 Catan", "03 Catan" })]
        [InlineData("All", new[] { "Alice", "Carol" }, new[] { "07 Catan", "03 Catan" })]
        [InlineData("Only", new[] { "Alice", "Bob" }, new[] { "05 Azul", "01 Azul" })]
        [InlineData("Exact", new[] { "Alice", "Bob", "Carol" }, new[] { "03 Catan" })]
        public void PlayerFilter_KeepsPlaysByMatchType(string type, string[] players, string[] expected)
        {
            var host = Seeded();
            host.Run("menu Plays");
            host.Run("tap expandImg");
            // Row numbers are looked up on this first filter screen and reused, so toggling
            // players must not reorder its list.
            string filter = host.Run("tap txtPlayerFilter");
            host.Run("toggle " + type);
            foreach (string player in players)
                host.Run("row listView " + RowOf(filter, player));
            string screen = host.Run("back");
            // Once back on the list page, the filter field summarises the selection as a player
            // count.
            Assert.Contains("txtPlayerFilter: \"" + players.Length + " player", screen);
            Assert.Equal(expected, Plays(screen));
        }

        [Theory]
        [InlineData("menu Games|row listView {Azul}|tap \"View All Plays\"", new[] { "05 Azul", "01 Azul" })]
        [InlineData("menu Players|row #3 {Carol}|tab Games|tap \"View Plays\"", new[] { "07 Catan", "03 Catan" })]
        [InlineData("menu Locations|row listView {Cafe}|tab Games|tap \"View Plays\"", new[] { "03 Catan" })]
        public void ScopedPlaysPage_ListsThatGamePlayerOrLocationNewestFirst(string commands, string[] expected)
        {
            var host = Seeded();
            string screen = "";
            // Each "{Name}" becomes that name's row number on the screen from the step before, so
            // a placeholder never goes in the first command, where the screen is still empty.
            foreach (string command in commands.Split('|'))
                screen = host.Run(Regex.Replace(command, @"\{(\w+)\}", m => RowOf(screen, m.Groups[1].Value)));
            Assert.Contains("== Plays ==", screen);
            Assert.Equal(expected, Plays(screen));
        }

        // A play's info page.
        [Fact]
        public void PlayInfo_ShowsScoresheetAndStats_StepsToOlderPlay_CopiesComments()
        {
            var host = Seeded();
            host.Run("menu Plays");
            // Row 3 of the newest-first list is the three-player play with roles and an expansion.
            string screen = host.Run("row listView 3");
            Assert.Contains("lblGame: \"Catan\"", screen);
            Assert.Contains("Label: \"03 March 2025\"", screen);
            Assert.Contains("Label: \"Seafarers\"", screen);
            Assert.Contains("Label: \"Cafe\"", screen);
            Assert.Contains("3. Carol | 1 | 100% | 1 | 10 | 10 | 10", screen);

            host.Run("tap \"View By: Players\"");
            // Grouping by players and roles lists each role as a row under its player's heading.
            screen = host.Run("answer Players+Roles");
            Assert.Contains("-- Carol | 1 | 100%", screen);
            Assert.Contains("3. White | 1 | 100%", screen);

            // Stepping back reaches the play before this one, the first in the file; because it is
            // the oldest, the back button is disabled.
            screen = host.Run("tap btnPrev");
            Assert.Contains("lblGame: \"Azul\"", screen);
            Assert.Contains("Label: \"01 March 2025\"", screen);
            Assert.Contains("btnPrev: \"<\" (disabled)", screen);

            var console = new StringWriter();
            var stdout = Console.Out;
            // The toast is written to the console, so output is redirected to a writer, and the
            // real stream is restored even when the tap throws.
            Console.SetOut(console);
            try { host.Run("tap copy.png"); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("Toast: Copied to Clipboard", console.ToString());
            // Copying puts the play's comment on the clipboard.
            Assert.Equal("Close game", Clipboard.Text);
            Assert.Empty(host.Loop.Errors);
        }

        // Sharing a play to social media.
        [Fact]
        public void ShareToSocialMedia_HandsThePlayAsTextToTheShareSheet()
        {
            var host = Seeded();
            // Share requests land in the returned list rather than a share sheet, and the handler
            // is reset in finally so later tests share normally.
            var shared = Boot.CaptureShares();
            try
            {
                host.Run("menu Plays");
                // Row 4 is the oldest play, which has two players.
                host.Run("row listView 4");
                host.Run("tap btnShare");
                host.Run("answer To Social Media");
            }
            finally { Share.Handler = null; }
            var text = Assert.IsType<ShareTextRequest>(Assert.Single(shared));
            Assert.Equal("Played a game of Azul with Alice and Bob. Recorded with PelveRa", text.Text);
        }

        // Exporting a play as a share file, and the rule that an exported share file imported into
        // an empty data folder gives the same play, players and location.
        [Fact]
        public void ExportedShareFile_ImportedIntoEmptyFolder_GivesTheSamePlay()
        {
            var host = Seeded();
            var shared = Boot.CaptureShares();
            try
            {
                host.Run("menu Plays");
                host.Run("row listView 3");
                host.Run("tap btnShare");
                host.Run("answer Export Share File");
            }
            finally { Share.Handler = null; }
            var request = Assert.IsType<ShareFileRequest>(Assert.Single(shared));
            // The export is written to the app's fixed share path.
            Assert.Equal(Constants.SharePath, request.File.FullPath);
            // The exported play is described before the second app starts, because App refers to
            // the second app's data afterwards.
            string exported = App.Database.GetPlays(true).Select(Describe).Single(p => p.StartsWith("Catan 2025-03-03"));
            Assert.Equal("Catan 2025-03-03 20:00 Cafe +Seafarers \"Seafarers map\": Alice 8 Red; Bob 6 Blue; Carol 10 won White", exported);
            // A copy under a unique temporary name keeps this file apart from the share path and
            // from other runs.
            string file = Path.Combine(Path.GetTempPath(), "pelvera-playview-" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(request.File.FullPath, file);

            var second = Boot.Start(file);
            second.Run("tap Next");
            string screen = second.Run("answer Yes");
            // In the second app all three players are new, and exactly one play is imported; its
            // description must match the original, including roles, winner, location and
            // expansion.
            Assert.Contains("3 new player(s) will be imported", screen);
            second.Run("tap Next");
            Assert.Contains("1 new play(s) imported", second.Run("tap Import"));
            Assert.Equal(exported, Describe(App.Database.GetPlays(true).Single()));
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, App.Database.GetPlayers().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("Cafe", App.Database.GetLocations().Single().Name);
            File.Delete(file);
        }

        // Importing a share file given at the start.
        [Fact]
        public void FileGivenAtStart_MapsPlayersAndLocations_ImportsThePlays_SaysHowMany()
        {
            var host = Boot.Start(DataFile("plays.json"));
            Assert.Contains("Alert: Import from Share File?", host.Run("tap Next"));
            string screen = host.Run("answer Yes");
            Assert.Contains("3 new player(s) will be imported", screen);
            Assert.Contains("3. Carol", screen);
            screen = host.Run("tap Next");
            // The two locations in the file are new as well, and the last step's button turns into
            // Import.
            Assert.Contains("2 new location(s) will be imported", screen);
            Assert.Contains("btnNext: \"Import\"", screen);
            Assert.Contains("Alert: Import Comlete -- The Share File was successfully imported. 4 new play(s) imported.", host.Run("tap Import"));
            // Accepting the result alert leads to the summary page.
            Assert.Contains("== Summary ==", host.Run("answer OK"));
            Assert.Equal(4, App.Database.GetPlays(true).Count);
            Assert.Empty(host.Loop.Errors);
        }

        /// <summary>
        /// friend.json holds one Azul play by "Me" and Eve, with no location. "Me" is mapped to an
        /// existing player, Dave; the same file, handed in again while the app runs, is matched to
        /// Dave without asking and its play is not imported twice.
        /// </summary>
        [Fact]
        public void ImportAgain_SkipsPlaysItHas_AndReusesTheRememberedPlayerMapping()
        {
            var host = Boot.Start();
            foreach (string command in new[] { "menu Players", "tap \"New Player\"", "type \"Player Name\" Dave", "tap Save", "tap OK", "menu Plays" })
                host.Run(command);

            // A file handed in while the app runs is set on the host's App, and the next tap
            // starts the same import flow.
            host.App.IncomingFile = File.OpenRead(DataFile("friend.json"));
            host.Run("tap Next");
            host.Run("answer Yes");
            // The first imported player is opened and mapped to the first existing player instead
            // of being created.
            host.Run("row list 1");
            Assert.Contains("1. Me | Dave", host.Run("row listViewPlayers 1"));
            Assert.Contains("1 new play(s) imported", host.Run("tap Next"));
            host.Run("answer OK");
            host.Run("tap OK");

            host.App.IncomingFile = File.OpenRead(DataFile("friend.json"));
            host.Run("tap Next");
            // The second pass asks nothing: the saved mapping and a name match cover both players,
            // and the play already stored is skipped.
            Assert.Contains("0 new player(s) will be imported. 2 player(s) will be matched to existing players (1 saved from previous import)", host.Run("answer Yes"));
            Assert.Contains("0 new play(s) imported", host.Run("tap Next"));

            Assert.Equal(new[] { "Dave", "Eve" }, App.Database.GetPlayers().Select(p => p.Name).OrderBy(n => n));
            // Only two players and one play exist, stored under the mapped player; the play has no
            // location, so two spaces come before "+".
            Assert.Equal("Azul 2025-04-02 20:00  + \"\": Dave 20 won; Eve 11", Describe(App.Database.GetPlays(true).Single()));
        }

        /// <summary>
        /// One file is not a share file and the other cannot be imported at all, and each gets its
        /// own alert.
        /// </summary>
        [Theory]
        [InlineData("backup.json", "Alert: Not a Valid Share File -- Could not import this file.")]
        [InlineData("broken.json", "Alert: Error Importing -- Could not import this file.")]
        public void FileThatIsNotAShareFile_IsRefusedWithItsMessage(string name, string message)
        {
            var host = Boot.Start(DataFile(name));
            host.Run("tap Next");
            Assert.Contains(message, host.Run("answer Yes"));
            Assert.Contains("== Summary ==", host.Run("answer OK"));
            // After either refusal nothing is stored, neither plays nor players.
            Assert.Empty(App.Database.GetPlays(true));
            Assert.Empty(App.Database.GetPlayers());
        }
    }
}
