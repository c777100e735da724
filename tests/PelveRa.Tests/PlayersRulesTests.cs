/*
 * These tests drive the app through PlayersSteps command strings such as menu, tap, row, type,
 * answer, toggle and pick, then check screen text, alerts and the database. Each test starts from
 * PlayersSteps.Seeded, and the assertions depend on its data. That data includes the players
 * Alice, Bob and Dave, a location named Home, and plays on 5 and 9 March 2025. Alerts show in the
 * screen text as "-- Alert: title --", followed by their message. Exports are read back through
 * PlayersSteps.Export as JSON sections named Plays, Players and Locations.
 */
using System;
using System.Linq;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>The rules of players and locations: unique names, what blocks a delete, and the
    /// date options of a player's export. Data as in <see cref="PlayersSteps"/>.</summary>
    public class PlayersRulesTests
    {
        // A name is taken whatever its case, on every way of naming a player or location: new on
        // its page, renamed, or new while choosing a play's players. Nothing is stored.
        [Theory]
        [InlineData("Player Exists", "menu Players", "tap \"New Player\"", "type \"Player Name\" ALICE", "tap Save")]
        [InlineData("Player Exists", "menu Players", "row #3 2", "tap Edit", "type #1 aLiCe", "tap Save")]
        [InlineData("Player Exists", "menu Summary", "tap \"Start Play...\"", "row listView 1", "tap \"Choose Players\"", "tap \"New Player\"", "answer dave")]
        [InlineData("Location Exists", "menu Locations", "tap \"New Location\"", "answer HOME")]
        [InlineData("Location Exists", "menu Locations", "tap \"New Location\"", "answer Cafe", "row listView 2", "tap Edit", "answer home")]
        public void NameThatExistsInAnyCase_IsRefused(string alert, params string[] commands)
        {
            var host = PlayersSteps.Seeded();
            // Every route shows the same alert title for a name that is already taken, whichever
            // page it came from.
            Assert.Contains("-- Alert: " + alert + " --", PlayersSteps.Run(host, commands));
            // Still exactly the three seeded players, so no case variant of Alice or Dave was
            // stored.
            Assert.Equal(new[] { "Alice", "Bob", "Dave" }, App.Database.GetPlayers().Select(p => p.Name).OrderBy(n => n));
            // Exactly one location matches "home" in any case, so neither HOME nor the renamed
            // Cafe was stored.
            Assert.Single(App.Database.GetLocations(), l => l.Name.Equals("home", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void RenamingToItsOwnNameInAnotherCase_IsAllowed()
        {
            var host = PlayersSteps.Seeded();
            // The page title shows the new casing, so a rename that matches only the item's own
            // name passes the check.
            Assert.StartsWith("== BOB ==", PlayersSteps.Run(host, "menu Players", "row #3 2", "tap Edit", "type #1 BOB", "tap Save"));
            Assert.StartsWith("== HOME ==", PlayersSteps.Run(host, "menu Locations", "row listView 1", "tap Edit", "answer HOME"));
        }

        // A player or location with saved plays, or in the play in progress, stays.
        [Fact]
        public void Delete_IsRefused_WhilePlayedOrInTheActivePlay()
        {
            var host = PlayersSteps.Seeded();
            // Alice, row 1, has saved plays. The delete is refused from the list here and again
            // from her edit page below.
            string screen = PlayersSteps.Run(host, "menu Players", "row #3 1", "tap Delete");
            Assert.Contains("-- Alert: Cannot Delete -- Cannot delete a player who has plays assigned to them.", screen);
            screen = PlayersSteps.Run(host, "answer OK", "tap Edit", "tap Delete");
            Assert.Contains("-- Alert: Cannot Delete -- Cannot delete a player who has plays assigned to them.", screen);
            screen = PlayersSteps.Run(host, "answer OK", "menu Locations", "row listView 1", "tap Delete");
            Assert.Contains("-- Alert: Cannot Delete -- Cannot delete a location which has plays assigned to it.", screen);

            // This starts a play and adds a new location Cafe and a new player Erin to it, without
            // saving it. Neither has saved plays, so only the play in progress can block their
            // deletion.
            PlayersSteps.Run(host, "answer OK", "back", "menu Summary", "tap \"Start Play...\"", "row listView 1", "tap \"Set Location...\"", "tap \"New Location\"", "answer Cafe",
                "tap \"Choose Players\"", "tap \"New Player\"", "answer Erin", "back");
            // Erin is row 4, after the three seeded players. The page title confirms the right row
            // was opened.
            screen = PlayersSteps.Run(host, "menu Players", "back", "back", "row #3 4", "tap Delete");
            Assert.StartsWith("== Erin ==", screen);
            Assert.Contains("-- Alert: Cannot Delete -- There is an active play using this player.", screen);
            screen = PlayersSteps.Run(host, "answer OK", "tap Edit", "tap Delete");
            Assert.Contains("-- Alert: Cannot Delete -- There is an active play using this player.", screen);
            screen = PlayersSteps.Run(host, "answer OK", "menu Locations", "row listView 2", "tap Delete");
            Assert.StartsWith("== Cafe ==", screen);
            Assert.Contains("-- Alert: Cannot Delete -- There is an active play using this location.", screen);

            // Nothing was deleted: Alice, Bob, Dave and Erin remain, along with Home and Cafe.
            Assert.Equal(4, App.Database.GetPlayers().Count);
            Assert.Equal(2, App.Database.GetLocations().Count);
        }

        // The export's options: all plays, today's, or those from the start to the end date.
        [Fact]
        public void PlayerExport_TodayAndCustomRange_HoldOnlyThePlaysOfThoseDates()
        {
            var host = PlayersSteps.Seeded();
            // This adds a play dated today with Alice and Bob, which the Today option must pick
            // alone.
            PlayersSteps.RecordPlay(host, ("Alice", 12), ("Bob", 8));
            string today = DateTime.Today.ToString("yyyy-MM-dd");

            var share = PlayersSteps.Export(host, "menu Players", "row #3 1", "tap share.png", "toggle Today", "tap OK");
            // Substring(0, 10) keeps the yyyy-MM-dd part of each exported date.
            Assert.Equal(new[] { today }, share["Plays"].Select(p => ((string)p["Date"]).Substring(0, 10)));
            Assert.Equal(new[] { "Alice", "Bob" }, share["Players"].Select(p => (string)p["Name"]).OrderBy(n => n));

            // The range of 4 to 10 March holds the two seeded plays, on the 5th and 9th. Dave
            // appears among their players, and Home is their only location.
            share = PlayersSteps.Export(host, "tap share.png", "toggle \"Custom Range\"", "pick dateStart 2025-03-04", "pick dateEnd 2025-03-10", "tap OK");
            Assert.Equal(new[] { "2025-03-05", "2025-03-09" }, share["Plays"].Select(p => ((string)p["Date"]).Substring(0, 10)).OrderBy(d => d));
            Assert.Equal(new[] { "Alice", "Bob", "Dave" }, share["Players"].Select(p => (string)p["Name"]).OrderBy(n => n));
            Assert.Equal("Home", (string)share["Locations"].Single()["Name"]);
        }
    }
}
