/*
 * Exercises the app's board-game site features end to end. Each test starts a local site server,
 * points the app at it through PELVERA_BGG and boots the app. It then drives the app with text
 * commands and checks the screen, the local database and the site's own records. BggSite owns the
 * server and clears the variable on dispose. Its static helpers run async app calls on the host's
 * loop, log in, and read plays back from the site.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using PelveRa.Data;
using PelveRa.Host;
using Xamarin.Essentials;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>
    /// The board-game website's stand-in (stubs/BggServer) on a free port, with the app pointed at
    /// it through PELVERA_BGG; a fresh store each time.
    /// </summary>
    sealed class BggSite : IDisposable
    {
        /// <summary>
        /// The site is built and started in the constructor and disposed in Dispose, so it lives
        /// exactly as long as the using block that owns the BggSite.
        /// </summary>
        readonly WebApplication site;

        public BggSite(string dataFile = null)
        {
            // Port 0 asks the system for a free port. With no data file the server gets null;
            // otherwise the name is resolved under Data/Bgg in the test output folder.
            site = BggServer.Site.Build("http://127.0.0.1:0", dataFile == null ? null : Path.Combine(AppContext.BaseDirectory, "Data", "Bgg", dataFile));
            // A constructor cannot await, so start-up is waited on here; the server must be
            // listening before its address is read on the next line.
            Task.Run(() => site.StartAsync()).Wait();
            // The first URL carries the port actually bound, which is only known after start; the
            // app reads the site's address from this variable.
            Environment.SetEnvironmentVariable("PELVERA_BGG", site.Urls.First());
            // The importer keeps its working lists in statics, as one process would.
            typeof(BGG).GetField("currentGamesList", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new System.Collections.Generic.List<Game>());
        }

        public void Dispose()
        {
            // The variable is cleared before the server stops, so a later test without a BggSite
            // does not inherit this address.
            Environment.SetEnvironmentVariable("PELVERA_BGG", null);
            Task.Run(() => site.DisposeAsync().AsTask()).Wait();
        }

        /// <summary>Starts the app as the host does, with no popup left open by an app before it
        /// (the toolkit stand-in lists them in a static).</summary>
        public static HostApp Start()
        {
            // ToList takes a copy first, so dismissing popups does not change the collection being
            // enumerated.
            foreach (var popup in Xamarin.CommunityToolkit.Extensions.NavigationExtensions.OpenPopups.ToList())
                popup.LightDismiss();
            return Boot.Start();
        }

        /// <summary>Runs the app's async work on its main loop and waits for it.</summary>
        public static T Await<T>(HostApp host, Func<Task<T>> work)
        {
            Task<T> task = null;
            // The work is posted to the app's loop rather than called here, so it starts where the
            // app's own code runs; RunUntilIdle then drains that loop.
            host.Loop.Post(() => task = work());
            host.Loop.RunUntilIdle();
            // If the loop goes idle with the task still pending, the test fails with a message
            // instead of blocking forever on Result.
            Assert.True(task.IsCompleted, "The app's work did not finish.");
            return task.Result;
        }

        public static void LogIn(HostApp host)
        {
            // The BGGSync preference is switched on before logging in with the name and password
            // the site accepts; a false result fails the test.
            Preferences.Set("BGGSync", true);
            Assert.True(Await(host, () => BGG.Login("meeple", "s3cret")));
        }

        /// <summary>The user's plays of one game on the site, newest first.</summary>
        public static System.Xml.Linq.XElement[] RemotePlays(HostApp host, int gameId) =>
            Await(host, () => BGG.GetPlayList("meeple", 1, gameId)).Descendants("play").ToArray();
    }

    public class BggTests
    {
        [Fact]
        public void SettingsLogin_ThenLogout()
        {
            // using var disposes the site at the end of the method, clearing PELVERA_BGG and
            // stopping the server even when an assertion fails.
            using var site = new BggSite();
            var host = BggSite.Start();
            host.Run("menu Settings");
            Assert.Contains("Button: \"Login\"", host.Run("toggle #5"));
            host.Run("tap Login");
            host.Run("type txtUsername meeple");
            host.Run("type txtPassword wrong");
            // A wrong password gives an alert rather than logging in; answer OK dismisses it
            // before the retry.
            Assert.Contains("Alert: Unable to Login", host.Run("tap Login"));
            host.Run("answer OK");
            host.Run("type txtPassword s3cret");
            string screen = host.Run("tap Login");
            Assert.Contains("\"Logged in as meeple\"", screen);
            // After a good login the login popup is closed and the page shows the account.
            Assert.DoesNotContain("Popup Login", screen);
            screen = host.Run("tap Logout");
            Assert.DoesNotContain("Logged in as", screen);
            Assert.False(BGG.IsLoggedIn);
        }

        [Fact]
        public void FindOnTheSite_LinksTheGame()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            host.Run("menu Games");
            host.Run("tap \"New Game\"");
            host.Run("type Title catan");
            // Search results list one row per match as number, title and year.
            Assert.Contains("1. Catan | 1995", host.Run("tap \"Find on BoardGameGeek\""));
            // Picking row 1 links the game, copying the ID with year and the player range onto the
            // form.
            string screen = host.Run("row listView 1");
            Assert.Contains("lblBGGID: \"#13 (1995)\"", screen);
            Assert.Contains("lblPlayers: \"3-4 players\"", screen);
            host.Run("tap Save");
            var game = App.Database.GetGames().Single();
            Assert.Equal(("Catan", 13, 1995, 3, 4), (game.Title, game.BGGID, game.Year, game.MinPlayers, game.MaxPlayers));
        }

        [Fact]
        public void RetrieveGameTags_AssignsTheChosenCategoriesAndMechanics()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            var azul = Seed.Game("Azul", g => g.BGGID = 230802);
            var catan = Seed.Game("Catan", g => g.BGGID = 13);
            host.Run("menu Settings");
            string screen = host.Run("tap \"Retrieve Game Tags\"");
            // Each row offers one tag with the count of local games it would go to.
            Assert.Contains("1. Abstract Strategy | Will be assigned to 1 game(s)", screen);
            Assert.Contains("3. Economic | Will be assigned to 1 game(s)", screen);
            host.Run("row listView 1");
            host.Run("row listView 3");
            Assert.Contains("Alert: Game Tags Assigned -- 2 game tags have been assigned to 2 games.", host.Run("tap \"Create/Assign Selected\""));
            var tags = App.Database.GetTags(Tag.enTagType.Game);
            // Maps each of a game's tag links to the tag name and joins them with commas, so Azul
            // expects exactly one name.
            string TagsOf(Game game) => string.Join(",", App.Database.GetGameTags(game.ID).Select(gt => tags.Single(t => t.ID == gt.TagID).Name));
            Assert.Equal(("Abstract Strategy", "Economic"), (TagsOf(azul), TagsOf(catan)));
        }

        [Fact]
        public void ImportFromTheSite_AddsPlaysGamesAndExpansionPlays()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            host.Run("menu Settings");
            host.Run("tap \"Import from BGG\"");
            // The import asks for a user name; answering imports three plays, none already
            // present, plus one expansion play.
            Assert.Contains("Alert: Import Complete -- 3 new play(s) imported. 0 existing play(s) ignored.\n\n1 new expansion play(s) imported and assigned.", host.Run("answer meeple"));
            host.Run("answer OK");
            string plays = host.Run("menu Plays");
            foreach (string game in new[] { "Azul", "Catan", "Rivals for Catan" })
                Assert.Contains(". " + game + " |", plays);
            // Catan: Seafarers is only owned, not played: the collection adds it.
            Assert.Equal(new[] { "Azul", "Azul: Crystal Mosaic", "Catan", "Catan: Seafarers", "Rivals for Catan" }, App.Database.GetGames().Select(g => g.Title).OrderBy(t => t));
        }

        [Fact]
        public void UpdateCollection_AddsOwnedGamesAndSetsStatus()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            Seed.Game("Ticket to Ride", g => g.BGGID = 9209);
            host.Run("menu Settings");
            host.Run("tap \"Update Collection\"");
            Assert.Contains("Alert: New Games Added -- \nAzul\nCatan\nCatan: Seafarers [OK]", host.Run("answer meeple"));
            var games = App.Database.GetGames();
            var ticket = games.Single(g => g.BGGID == 9209);
            // On the site Ticket to Ride is wishlisted at priority 2 and not owned, and the update
            // copies that onto the local game.
            Assert.Equal((false, true, 2), (ticket.IsOwned, ticket.WishList, ticket.WishListPriority));
            Assert.True(games.Single(g => g.BGGID == 13).IsOwned);
        }

        [Fact]
        public void GameCollectionStatus_PulledThenPushed()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            Seed.Game("Ticket to Ride", g => g.BGGID = 9209);
            BggSite.LogIn(host);
            host.Run("menu Games");
            host.Run("row listView 1");
            // On the site it is wishlisted, not owned.
            Assert.Contains("ImageButton: unowned.png", host.Run("tap Collection"));
            var game = App.Database.GetGames().Single();
            // Pulling stores the site's collection ID 5004 with its owned and wishlist flags.
            Assert.Equal((5004, false, true), (game.CollectionID, game.IsOwned, game.WishList));
            host.Run("tap Edit");
            host.Run("toggle #5");
            Assert.Contains("ImageButton: owned.png", host.Run("tap Save"));
            // A fresh Game, not owned, is filled in from the site by UpdateCollection; IsOwned
            // turning true shows the save reached the site.
            var remote = new Game("Ticket to Ride") { BGGID = 9209, IsOwned = false };
            BggSite.Await(host, () => BGG.UpdateCollection("meeple", null, new System.Collections.Generic.List<Game> { remote }));
            Assert.True(remote.IsOwned);
        }

        [Fact]
        public void SyncIconOnPlayInfo_LogsThePlay()
        {
            using var site = new BggSite();
            var host = BggSite.Start();
            var game = Seed.Game("Azul", g => g.BGGID = 230802);
            Seed.Play(game, DateTime.Now, (Seed.Player("Alice"), 12m, true), (Seed.Player("Bob"), 7m, false));
            BggSite.LogIn(host);
            host.Run("menu Plays");
            // Opening the play shows the red unsynced icon; tapping it logs the play on the site
            // and the icon turns green.
            Assert.Contains("ImageButton: syncRed.png", host.Run("row listView 1"));
            Assert.Contains("ImageButton: syncGreen.png", host.Run("tap syncRed.png"));
            // The play's site ID is stored locally after logging and used to find the same play
            // among the site's plays of Azul.
            int bggId = App.Database.GetPlays().Single().BGGID;
            var remote = BggSite.RemotePlays(host, 230802).Single(p => p.Attribute("id").Value == bggId.ToString());
            // Each player reads as name:score:win, with win 1 or 0.
            Assert.Equal(new[] { "Alice:12:1", "Bob:7:0" }, remote.Descendants("player").Select(p => p.Attribute("name").Value + ":" + p.Attribute("score").Value + ":" + p.Attribute("win").Value));
        }

        [Fact]
        public void VisitBgg_OpensTheGamesPage()
        {
            var host = BggSite.Start();
            Seed.Game("Azul", g => g.BGGID = 230802);
            string opened = null;
            // The handler records the address instead of opening it, and is set back to null in
            // finally even if a step throws.
            Browser.Handler = (uri, mode) => { opened = uri; return Task.CompletedTask; };
            try
            {
                host.Run("tap \"Start Play...\"");
                host.Run("row listView 1");
                host.Run("tap \"Visit BGG\"");
            }
            finally
            {
                Browser.Handler = null;
            }
            // The expected address ends in the game's BGG ID, 230802.
            Assert.Equal("https://www.boardgamegeek.com/boardgameexpansion/230802", opened);
        }
    }
}
