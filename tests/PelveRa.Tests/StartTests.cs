/*
 * Each test starts the app through Boot.Start and reads what it shows as text: the summary with
 * its first-run help and menu, each menu item opening its own page without errors, and a file path
 * passed at start opening the share import instead of the summary.
 */
using System.IO;
using Xunit;

namespace PelveRa.Tests
{
    public class StartTests
    {
        [Fact]
        public void EmptyDataFolder_ShowsSummaryWithFirstRunHelpAndMenu()
        {
            var host = Boot.Start();
            string screen = host.Show();
            Assert.StartsWith("== Summary ==", screen);
            // This import button belongs to the first-run help; SummaryTests checks that it is
            // gone once plays exist.
            Assert.Contains("Import BG Stats File", screen);
            string menu = host.Run("menu");
            // The menu lists its entries as numbered lines, so each title is matched after its ".
            // ".
            foreach (string item in new[] { "Summary", "Plays", "Games", "Players", "Locations", "Game Picker", "Achievements", "Settings" })
                Assert.Contains(". " + item, menu);
        }

        [Theory]
        [InlineData("Plays", "== Plays ==")]
        [InlineData("Games", "== Games ==")]
        [InlineData("Players", "Tabs: [Players] Groups")]
        [InlineData("Locations", "== Define Locations ==")]
        [InlineData("Game Picker", "== Game Picker ==")]
        [InlineData("Achievements", "0/30 (0%)")]
        [InlineData("Settings", "== Settings ==")]
        public void MenuItem_OpensItsPage(string item, string expected)
        {
            var host = Boot.Start();
            string screen = host.Run("menu " + item);
            Assert.Contains(expected, screen);
            // A failure can show in the screen text or only in the errors the host's loop
            // collected, so both are checked.
            Assert.DoesNotContain("Unhandled exception", screen);
            Assert.Empty(host.Loop.Errors);
        }

        [Fact]
        public void FileGivenAtStart_OpensShareImport()
        {
            string file = Path.Combine(Path.GetTempPath(), "pelvera-start-share.json");
            // An empty JSON object is enough, because the test only checks which page opens, not
            // what gets imported.
            File.WriteAllText(file, "{}");
            var host = Boot.Start(file);
            Assert.StartsWith("== Share Import ==", host.Show());
        }
    }
}
