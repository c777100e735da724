/*
 * Tests the Settings page's backup and restore end to end by sending text commands to the app host
 * and reading the screen text it returns. Each test seeds the same data and takes a text snapshot
 * of the database. After a backup, it checks the saved JSON, or after a restore, it compares the
 * database against that snapshot. The share sheet is replaced by a handler that records the shared
 * file's path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelveRa.Host;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    public class SummaryBackupTests
    {
        /// <summary>One game, two players and two plays, saved as the play page saves them.</summary>
        static HostApp StartWithPlays()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            var bob = Seed.Player("Bob");
            var azul = Seed.Game("Azul");
            // Seven in the evening two days ago, so the two plays fall two days and one day before
            // today.
            DateTime day = DateTime.Now.Date.AddDays(-2).AddHours(19);
            Seed.Play(azul, day, (alice, 12, true), (bob, 7, false));
            Seed.Play(azul, day.AddDays(1), (alice, 9, false), (bob, 15, true));
            return host;
        }

        /// <summary>Backs up through the Settings page and returns the file handed to the share sheet.</summary>
        static string Backup(HostApp host, out string screen)
        {
            string shared = null;
            // The handler records the shared path instead of showing a share sheet, and the
            // finally block clears it even if a Run call throws.
            Share.Handler = request => { shared = ((ShareFileRequest)request).File.FullPath; return Task.CompletedTask; };
            try
            {
                host.Run("menu Settings");
                screen = host.Run("tap Backup");
            }
            finally
            {
                Share.Handler = null;
            }
            // Copying under a fresh GUID name keeps files from separate tests apart.
            string copy = Path.Combine(Path.GetTempPath(), "pelvera-tests", Guid.NewGuid().ToString("N") + ".json");
            File.Copy(shared, copy);
            return copy;
        }

        /// <summary>
        /// Players are sorted by name, while games and plays keep the database's order; each score
        /// is written as id:score with a trailing w for a win, for example "…:12w".
        /// </summary>
        static string Contents() => string.Join("\n",
            App.Database.GetAllPlayers().Select(p => "player " + p.Name).OrderBy(s => s)
            .Concat(App.Database.GetGames().Select(g => "game " + g.Title + " " + g.PlayCount))
            .Concat(App.Database.GetPlays(false).Select(p => "play " + p.GameTitle + " " + p.Date + " " + string.Join(",", App.Database.GetPlayerScores(p).Select(ps => ps.PlayerID + ":" + ps.TotalScore + (ps.Victory ? "w" : ""))))));

        [Fact]
        public void Backup_HandsAJsonFileOfAllDataToTheShareSheet()
        {
            var host = StartWithPlays();
            string file = Backup(host, out string screen);

            Assert.Contains("lblBackupProgress: \"Backup Saved!\"", screen);
            Assert.Contains("Last backup: " + DateTime.Now.ToShortDateString(), screen);
            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Single((JArray)json["Games"]);
            Assert.Equal(2, ((JArray)json["Players"]).Count);
            Assert.Equal(2, ((JArray)json["Plays"]).Count);
        }

        [Fact]
        public void BackupThenRestore_GivesTheSameData()
        {
            var host = StartWithPlays();
            string before = Contents();
            string file = Backup(host, out _);

            // Restores through a freshly started host rather than the one that made the backup.
            host = Boot.Start();
            host.Run("menu Settings");
            host.Run("tap Restore");
            Assert.Contains("-- Alert: Restore from Backup?", host.Run("answer " + file));
            Assert.Contains("-- Alert: Restore Complete", host.Run("answer Yes"));
            host.Run("answer OK");

            Assert.Equal(before, Contents());
            // The Summary page must also show two plays once the restore is done.
            Assert.Equal("Label: \"2\"", SummarySeed.ValueOf(host.Run("menu Summary"), "Plays"));
        }

        /// <summary>
        /// Plain text and empty files raise Invalid File, while a JSON array raises Error
        /// Importing; in every case the data must stay unchanged.
        /// </summary>
        [Theory]
        [InlineData("this is not a backup", "-- Alert: Invalid File -- ")]
        [InlineData("[1, 2]", "-- Alert: Error Importing -- ")]
        [InlineData("", "-- Alert: Invalid File -- ")]
        public void Restore_RefusesAFileThatIsNotABackup_AndKeepsTheData(string text, string alert)
        {
            var host = StartWithPlays();
            string before = Contents();
            string file = Path.Combine(Path.GetTempPath(), "pelvera-tests", Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, text);

            host.Run("menu Settings");
            host.Run("tap Restore");
            host.Run("answer " + file);
            Assert.Contains(alert, host.Run("answer Yes"));
            Assert.Equal(before, Contents());
        }
    }
}
