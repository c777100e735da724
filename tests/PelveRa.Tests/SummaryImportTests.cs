/*
 * Imports data files through the same taps and prompt answers a user gives, then checks the counts
 * in the completion alert and the rows stored afterwards. One test imports into an empty app from
 * the first-run help. Another imports into an app that already holds a matching player, game and
 * play, and then imports the same file again to show that nothing is added twice. A third imports
 * a .realm file. After each import the unlocked-achievements popup is closed, so that later
 * commands reach the page underneath.
 */
using System;
using System.Linq;
using Xunit;

namespace PelveRa.Tests
{
    public class SummaryImportTests
    {
        [Fact]
        public void BGStatsImport_FromTheFirstRunHelp_FillsTheSummary()
        {
            var host = Boot.Start();
            host.Run("tap \"Import BG Stats File\"");
            // The answer is the file path that the import's prompt asks for.
            string screen = host.Run("answer " + SummarySeed.DataFile("bgstats.json"));
            // The alert puts each count on its own line, so the newlines are part of the expected
            // text.
            Assert.Contains("-- Alert: Import Complete -- 2 new players imported.\n1 new locations imported.\n2 new games imported.", screen);
            Assert.Contains("2 new plays imported.", screen);

            screen = host.Run("answer OK");
            // Once plays exist, the first-run help and the other import button in it are no longer
            // shown.
            Assert.DoesNotContain("Import ScorePal File", screen);
            Assert.Equal("Label: \"2\"", SummarySeed.ValueOf(screen, "Plays"));
            Assert.Contains("Home 2", SummarySeed.ChartLine(screen, "Locations"));
            SummarySeed.CloseUnlocked(host);
        }

        [Fact]
        public void BGStatsImport_MergesOntoExistingGamesAndPlayers_AndSkipsPlaysItHas()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            var azul = Seed.Game("Azul");
            Seed.Play(azul, DateTime.Now.AddDays(-1), (alice, 10, true));
            // These imports start from the Settings page, which has both import buttons.
            host.Run("menu Settings");

            host.Run("tap \"Import BG Stats File\"");
            string screen = host.Run("answer " + SummarySeed.DataFile("bgstats.json"));
            // The existing player and game are matched, so the file adds one player and one game
            // fewer than it does in the empty app above, while both of its plays are still new.
            Assert.Contains("-- Alert: Import Complete -- 1 new players imported.\n1 new locations imported.\n1 new games imported.", screen);
            Assert.Contains("2 new plays imported.", screen);
            host.Run("answer OK");
            SummarySeed.CloseUnlocked(host);

            // Importing the same file again finds every player, location, game and play already
            // stored, so every count drops to zero.
            host.Run("tap \"Import BG Stats File\"");
            screen = host.Run("answer " + SummarySeed.DataFile("bgstats.json"));
            Assert.Contains("0 new players imported.\n0 new locations imported.\n0 new games imported.", screen);
            Assert.Contains("0 new plays imported.", screen);

            Assert.Equal(new[] { "Alice", "Dave" }, App.Database.GetAllPlayers().Select(p => p.Name).OrderBy(n => n));
            // Each entry is a title followed by its play count. The matched game has 2: the seeded
            // play plus the one from the file.
            Assert.Equal(new[] { "Azul 2", "Wingspan 1" }, App.Database.GetGames().Select(g => g.Title + " " + g.PlayCount).OrderBy(n => n));
            var wingspan = App.Database.GetPlays(false).Single(p => p.GameTitle == "Wingspan");
            // The winner's score comes from the file, not from comparing scores after the import.
            Assert.Equal(60m, App.Database.GetPlayerScores(wingspan).Single(ps => ps.Victory).TotalScore);
        }

        [Fact]
        public void ScorePalImport_OfARealmFile_MergesAndAddsItsPlays()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            Seed.Play(Seed.Game("Azul"), DateTime.Now.AddDays(-1), (alice, 10, true));
            host.Run("menu Settings");

            host.Run("tap \"Import ScorePal File\"");
            string screen = host.Run("answer " + SummarySeed.DataFile("scorepal.realm"));
            Assert.Contains("-- Alert: Import Complete -- 1 new players imported.\n1 new locations imported.\n1 new games imported.\n1 games updated.\n2 new plays imported.", screen);
            // Answering the alert shows the progress label's final text.
            Assert.Contains("lblScorePalProgress: \" Done!\"", host.Run("answer OK"));
            SummarySeed.CloseUnlocked(host);

            Assert.Equal(new[] { "Alice", "Erin" }, App.Database.GetAllPlayers().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Azul 2", "Patchwork 1" }, App.Database.GetGames().Select(g => g.Title + " " + g.PlayCount).OrderBy(n => n));
            // Each play keeps the file's winner: Alice 40 to Erin's 35, Erin 25 to Alice's 20.
            var winners = DatabaseBase.Database.Table<PlayerScore>().Where(ps => ps.Victory).ToList().Select(ps => App.Database.GetPlayer(ps.PlayerID).Name + " " + ps.TotalScore);
            // The 10 is the winner of the seeded play; the other two winners come from the file.
            Assert.Equal(new[] { "Alice 10", "Alice 40", "Erin 25" }, winners.OrderBy(w => w));
        }
    }
}
