using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PelveRa.Host;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveRa.Tests
{
    /// <summary>
    /// Starts the app as stubs/Host does, each time on a new, empty data folder.
    /// </summary>
    static class Boot
    {
        public static string DataFolder { get; private set; }

        public static HostApp Start(string incomingFile = null)
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "pelvera-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("PELVERA_DATA", DataFolder);
            return Launch(incomingFile);
        }

        /// <summary>A file of tests/PelveRa.Tests/Data/&lt;area&gt;, as the build copies it.</summary>
        public static string DataFile(string area, string name) => Path.Combine(AppContext.BaseDirectory, "Data", area, name);

        /// <summary>Runs a command whose result waits on a list's 550 ms search timer; a command
        /// the host cannot carry out fails the test.</summary>
        public static string RunSearch(HostApp host, string command)
        {
            var quiet = host.Loop.Quiet;
            host.Loop.Quiet = TimeSpan.FromMilliseconds(900);
            try
            {
                string screen = host.Run(command);
                Assert.False(screen.StartsWith("Error:"), command + "\n" + screen);
                return screen;
            }
            finally { host.Loop.Quiet = quiet; }
        }

        /// <summary>Hands what the app shares to the list returned, until Share.Handler is reset.</summary>
        public static List<ShareRequestBase> CaptureShares()
        {
            var shared = new List<ShareRequestBase>();
            Share.Handler = request => { shared.Add(request); return Task.CompletedTask; };
            return shared;
        }

        /// <summary>Closes the app and opens it again on the same data folder, as a phone does.</summary>
        public static HostApp Restart(HostApp host)
        {
            host?.Stop();
            return Launch(null);
        }

        static HostApp Launch(string incomingFile)
        {
            // The app keeps its database, play in progress and ignored articles in statics, and
            // sqlite-net its table mappings, as one process with one database would: start them
            // afresh, the articles read as App's first use reads them.
            App.Database = null;
            App.IgnoredArticles = Preferences.Get("IgnoredArticles", "The,A,An").Split(',').ToList();
            ((IDictionary)typeof(SQLite.SQLiteConnection).GetField("_mappings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            typeof(App).GetField("activePlay", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The popup stand-in lists open popups for the whole process: one an earlier app left
            // open is not on this app's screen.
            foreach (var popup in Xamarin.CommunityToolkit.Extensions.NavigationExtensions.OpenPopups.ToList())
                popup.Dismiss(null);
            return HostApp.Start(incomingFile, TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Games, players and plays stored through the app's own classes, as its pages store them.
    /// </summary>
    static class Seed
    {
        public static Game Game(string title, Action<Game> set = null)
        {
            var game = new Game(title);
            set?.Invoke(game);
            game.Save(null);
            return game;
        }

        public static Player Player(string name)
        {
            var player = new Player { Name = name };
            App.Database.SaveItem(player);
            return player;
        }

        /// <summary>A play with each player's total score and win, as the play page saves it.</summary>
        public static Play Play(Game game, DateTime date, params (Player Player, decimal Score, bool Win)[] scores)
        {
            var play = new Play(game) { DateTime = date };
            foreach (var score in scores)
            {
                var playerScore = new PlayerScore(play, score.Player, play.ScoreSheet);
                playerScore.SetTotalScore(score.Score);
                playerScore.SetVictory(score.Win);
                play.PlayerScores.Add(playerScore);
            }
            play.Save();
            return play;
        }
    }
}
