/*
 * These tests check the board-game website rules of BGG: search order, paged import, logging a
 * play, editing and deleting it, and login. Every test opens a BggSite in a using block so the
 * site goes with the test. It starts the app through BggSite.Start and runs BGG's async calls on
 * that host with BggSite.Await. It then checks either what BGG returned, the app database, or the
 * plays the site now holds through BggSite.RemotePlays. The Import helper runs the two steps
 * Settings uses, so both import tests go through the same path.
 */
using System;
using System.Linq;
using System.Threading;
using PelveRa.Data;
using PelveRa.Host;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>The rules of Data/BGG.cs, against the board-game website's stand-in.</summary>
    public class BggRulesTests
    {
        /// <summary>
        /// The two inputs differ only in case and outer spaces, and both must give the same list.
        /// So Search has to trim the text and match without regard to case. Titles that start with
        /// the text come before one that only contains it, whatever order the site gives.
        /// </summary>
        [Theory]
        [InlineData("catan")]
        [InlineData(" CATAN ")]
        public void Search_PutsTitlesStartingWithTheTextFirst(string text)
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            // The site lists "Rivals for Catan" first.
            var found = BggSite.Await(host, () => BGG.Search(text));
            Assert.Equal(new[] { "Catan", "Catan: Seafarers", "Rivals for Catan" }, found.Select(g => g.Title));
        }

        /// <summary>The import as Settings runs it: page 1, then the rest.</summary>
        static string Import(HostApp host) => BggSite.Await(host, async () =>
        {
            var firstPage = await BGG.GetPlayList("meeple", 1);
            // The root's "total" attribute of page 1 gives ImportBegin the play count. Progress
            // reports go to a Progress nothing listens to, and the token never cancels. The
            // returned string is the import summary.
            return await BGG.ImportBegin("meeple", new Progress<string>(), CancellationToken.None, firstPage, int.Parse(firstPage.Root.Attribute("total").Value));
        });

        [Fact]
        public void Import_ReadsEveryPage_AndSkipsPlaysAlreadyThere()
        {
            // Two plays a page: five plays on three pages.
            using var site = new BggSite("paged.json");
            var host = BggSite.Start();
            // StartsWith lets the summary go on after its counts. The second run, on the same
            // database, must find all five plays already there and add none.
            Assert.StartsWith("5 new play(s) imported. 0 existing play(s) ignored.", Import(host));
            Assert.StartsWith("0 new play(s) imported. 5 existing play(s) ignored.", Import(host));
            // Each BGG play ID appears exactly once after both runs, so skipping really prevented
            // duplicates.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, App.Database.GetPlays().Select(p => p.BGGID).OrderBy(id => id));
        }

        [Fact]
        public void Import_MapsPlayersStartPlayerTagsAndExpansionPlays()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            // A lower-case "alice" saved before the import must be reused by name rather than
            // added again. The ordinal sort puts "alice" after the capitalised names.
            App.Database.SaveItem(new Player { Name = "alice" });
            Import(host);
            var players = App.Database.GetAllPlayers();
            // Alice is the player already there, matched by name.
            Assert.Equal(new[] { "Bob", "Sam", "alice" }, players.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
            var sam = players.Single(p => p.Name == "Sam");
            // Sam is created by the import and carries the site's username and player ID.
            Assert.Equal(("meeple", 101), (sam.BGGUsername, sam.BGGID));
            var azul = App.Database.GetPlays().Single(p => p.BGGID == 9001);
            // Sorting by total gives alice at 55 and then Sam at 62. Each tuple checks name,
            // score, win and turn order, so Sam is expected to be the winner with turn order 1.
            var scores = App.Database.GetPlayerScores(azul).OrderBy(s => s.TotalScore).Select(s => (players.Single(p => p.ID == s.PlayerID).Name, s.TotalScore, s.Victory, s.TurnOrder));
            Assert.Equal(new[] { ("alice", (decimal?)55, false, 2), ("Sam", (decimal?)62, true, 1) }, scores);
            // The tags in "Close game [Family]" leave the comments.
            Assert.Equal("Close game", azul.Comments);
            var tag = Assert.Single(App.Database.GetPlayTags(azul.ID));
            Assert.Equal("Family", App.Database.GetTags().Single(t => t.ID == tag.TagID).Name);
            // The quantity-0 play of the expansion on the same day becomes its expansion play.
            var expansionPlay = Assert.Single(App.Database.GetExpansionPlays(azul));
            Assert.Equal((9002, "Azul: Crystal Mosaic"), (expansionPlay.BGGID, App.Database.GetGame(expansionPlay.GameID).Title));
            // The expansion's own zero-quantity play must not remain as a separate play.
            Assert.DoesNotContain(App.Database.GetPlays(), p => p.BGGID == 9002);
        }

        [Fact]
        public void LogPlay_SendsPlayersScoresWinnersStartPlayerAndTeams()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            BggSite.LogIn(host);
            // Seed.Play saves a Catan play, BGG ID 13, with three scores. The changes below are
            // made afterwards in memory, and LogPlay sends that edited state.
            var play = Seed.Play(Seed.Game("Catan", g => g.BGGID = 13), DateTime.Now, (Seed.Player("Sam"), 10m, true), (Seed.Player("Alice"), 8m, false), (Seed.Player("Bob"), 8m, false));
            var (sam, alice, bob) = (play.PlayerScores[0], play.PlayerScores[1], play.PlayerScores[2]);
            sam.Player.BGGUsername = "meeple";
            sam.StartPlayer = true;
            alice.TurnOrder = 2;
            bob.Team = "Red";
            bob.Roles.Add(new Role("Robber"));
            bob.Roles.Add(new Role("Trader"));
            // IgnoreWinStats is expected to arrive on the site as incomplete="1".
            play.IgnoreWinStats = true;
            BggSite.Await(host, async () => { await BGG.LogPlay(play); return 0; });
            // After LogPlay, the play's BGGID holds the ID the site gave it.
            var remote = BggSite.RemotePlays(host, 13).Single(p => p.Attribute("id").Value == play.BGGID.ToString());
            Assert.Equal("1", remote.Attribute("incomplete").Value);
            // Each string is name|username|startposition|color|score|win. Sam's start player flag
            // arrives as "start player". Alice's turn order 2 arrives as "2". Bob's team and both
            // roles are joined into the colour as "Red - Robber／Trader", using a full-width slash.
            Assert.Equal(new[] { "Sam|meeple|start player||10|1", "Alice||2||8|0", "Bob|||Red - Robber／Trader|8|0" },
                remote.Descendants("player").Select(p => string.Join("|", new[] { "name", "username", "startposition", "color", "score", "win" }.Select(a => p.Attribute(a).Value))));
        }

        [Fact]
        public void LoggedPlay_EditedThenDeleted_ChangesThenRemovesItsOnePlayOnTheSite()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            BggSite.LogIn(host);
            var play = Seed.Play(Seed.Game("Azul", g => g.BGGID = 230802), DateTime.Now, (Seed.Player("Alice"), 12m, true), (Seed.Player("Bob"), 7m, false));
            BggSite.Await(host, async () => { await BGG.LogPlay(play); return 0; });
            // The site's ID is kept before the edit so the check below can show the edit reused
            // it.
            string id = play.BGGID.ToString();
            play.PlayerScores[1].SetTotalScore(14);
            play.PlayerScores[1].SetVictory(true);
            play.PlayerScores[0].SetVictory(false);
            BggSite.Await(host, async () => { await BGG.LogPlay(play); return 0; });
            // Only today's plays of Azul on the site are compared. Single then shows the second
            // LogPlay changed the logged play rather than adding another one.
            var remote = BggSite.RemotePlays(host, 230802).Where(p => p.Attribute("date").Value == play.DateTime.ToString("yyyy-MM-dd")).ToList();
            Assert.Equal(id, Assert.Single(remote).Attribute("id").Value);
            // The one winner is now Bob, with his new score of 14.
            Assert.Equal("14", remote[0].Descendants("player").Single(p => p.Attribute("win").Value == "1").Attribute("score").Value);
            // Deleting the play in the app must also remove its play from the site.
            BggSite.Await(host, async () => { await play.Delete(); return 0; });
            Assert.DoesNotContain(BggSite.RemotePlays(host, 230802), p => p.Attribute("id").Value == id);
        }

        [Theory]
        [InlineData(true, "wrong")]
        [InlineData(true, "")]
        [InlineData(false, "s3cret")]
        public void Login_RefusedOrNotTried_StoresNoSession(bool sync, string password)
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            // With sync off, login is not tried. With sync on, a wrong or empty password is
            // refused. In all three cases Login returns false.
            Preferences.Set("BGGSync", sync);
            Assert.False(BggSite.Await(host, () => BGG.Login("meeple", password)));
            // Sync is turned back on so the checks below run with the same setting in every case.
            Preferences.Set("BGGSync", true);
            Assert.False(BGG.IsLoggedIn);
            // No BGG ID was stored as a preference.
            Assert.Equal("", Preferences.Get("BGGID", ""));
        }
    }
}
