/*
 * Drives the games list through the host's text commands. Each test boots the app on an empty data
 * folder, stores games and plays through the app's own classes, then sorts, searches or filters
 * and reads the titles back off the rendered screen. GamesSeed builds plays the way the play page
 * does and pulls titles out of a screen in display order. Searches go through Boot.RunSearch, so
 * the screen it returns already shows the list after its search timer has fired.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using PelveRa.Host;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>The games list, its search, sorts and filters.</summary>
    public class GamesListTests
    {
        /// <summary>
        /// Three games, each set apart by one field: Azul as a base game, Catan not owned,
        /// Carcassonne as an expansion. The filters can then be told apart by which titles remain.
        /// </summary>
        [Fact]
        public void GamesList_SearchesAndFiltersByOwnershipAndType()
        {
            var host = Boot.Start();
            Seed.Game("Azul", g => g.GameType = (int)Game.enGameType.Base);
            Seed.Game("Catan", g => g.IsOwned = false);
            Seed.Game("Carcassonne", g => g.GameType = (int)Game.enGameType.Expansion);
            host.Run("menu Games");

            // The search "ca" matches Catan and Carcassonne but not Azul, and the test also fixes
            // the order in which the two are listed.
            Assert.Equal(new[] { "Catan", "Carcassonne" }, GamesSeed.Rows(Boot.RunSearch(host, "type searchBar ca")));
            // Typing with no text clears the search, so all three games come back.
            Assert.Equal(3, GamesSeed.Rows(Boot.RunSearch(host, "type searchBar")).Count);
            var page = (GameListPage)host.CurrentPage;
            // The flag is set through the host's loop instead of directly, so the next "show"
            // renders the filtered list. It is reset straight after, so the filter panel steps
            // start with only the ownership filter they pick.
            host.Loop.Post(() => page.NotOwned = true);
            Assert.Equal(new[] { "Catan" }, GamesSeed.Rows(host.Run("show")));
            host.Loop.Post(() => page.NotOwned = false);

            host.Run("tap expandImg");
            host.Run("tap \"BGG Status\"");
            host.Run("row listView 3");                 // Owned
            // Choosing Owned drops Catan, the one game not owned.
            Assert.Equal(new[] { "Azul", "Carcassonne" }, GamesSeed.Rows(host.Run("back")));
            host.Run("tap \"Game Type\"");
            host.Run("row listView 3");                 // Expansion
            string screen = host.Run("back");
            // The header counts the chosen game types. The Owned filter is still active, and the
            // filters combine, which leaves only Carcassonne.
            Assert.Contains("\"Game Type (1)\"", screen);
            Assert.Equal(new[] { "Carcassonne" }, GamesSeed.Rows(screen));
        }

        /// <summary>
        /// Each entry in choices is picked in turn from the sort menu. Picking Alphabetical twice
        /// reverses it. The expected orders show leading articles being skipped: "A Feast for Odin"
        /// sorts as "Feast…" after Azul, and "The Quacks…" sorts as "Quacks…" before Takenoko.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Alphabetical" }, new[] { "Anachrony", "Azul", "A Feast for Odin", "The Quacks of Quedlinburg", "Takenoko" })]
        [InlineData(new[] { "Alphabetical", "Alphabetical ▲" }, new[] { "Takenoko", "The Quacks of Quedlinburg", "A Feast for Odin", "Azul", "Anachrony" })]
        [InlineData(new[] { "Play Count" }, new[] { "Takenoko", "Azul", "The Quacks of Quedlinburg", "Anachrony", "A Feast for Odin" })]
        [InlineData(new[] { "Last Play ▼" }, new[] { "A Feast for Odin", "Anachrony", "The Quacks of Quedlinburg", "Azul", "Takenoko" })]
        public void Sort_OrdersByTitleWithoutLeadingArticlesByCountAndByLastPlay(string[] choices, string[] expected)
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            foreach (string title in new[] { "The Quacks of Quedlinburg", "Takenoko", "Azul", "A Feast for Odin", "Anachrony" })
                Seed.Game(title);
            // Dates are relative to today, so the Last Play order does not depend on when the test
            // runs. Takenoko gets two plays, Azul and Quacks one each, and the other two games
            // none. That gives the Play Count order 2, 1, 1, 0, 0, and under Last Play ▼ the
            // unplayed games come first.
            GamesSeed.Play("Takenoko", DateTime.Today.AddDays(-1), (alice, 1));
            GamesSeed.Play("Takenoko", DateTime.Today.AddDays(-2), (alice, 1));
            GamesSeed.Play("Azul", DateTime.Today.AddDays(-3), (alice, 1));
            GamesSeed.Play("The Quacks of Quedlinburg", DateTime.Today.AddDays(-9), (alice, 1));
            host.Run("menu Games");

            string screen = null;
            foreach (string choice in choices)
            {
                // "#2" opens the sort choices and "answer" picks one. Only the screen after the
                // last choice is checked.
                host.Run("tap #2");
                screen = host.Run("answer " + choice);
            }
            Assert.Equal(expected, GamesSeed.Rows(screen));
        }
    }

    /// <summary>Data the games tests start from, stored through the app's own classes.</summary>
    static class GamesSeed
    {
        /// <summary>A play as the play page saves it: round scores on the sheet's rounds, then the
        /// totals, which mark the winner.</summary>
        public static Play Play(string title, DateTime date, params (Player Player, decimal Score)[] scores) =>
            Play(title, date, null, scores.Select(s => (s.Player, new[] { s.Score })).ToArray());

        /// <summary>
        /// Players get one PlayerScore each, in argument order, so index i of PlayerScores matches
        /// scores[i].
        /// </summary>
        public static Play Play(string title, DateTime date, Action<Play> set, params (Player Player, decimal[] Rounds)[] scores)
        {
            // First throws if no stored game has this exact title, so the game must be seeded
            // beforehand.
            var game = App.Database.GetGamesWithPlayDetails().First(g => g.Title == title);
            var play = new Play(game) { DateTime = date };
            foreach (var score in scores)
                play.PlayerScores.Add(new PlayerScore(play, score.Player, play.ScoreSheet));
            for (int i = 0; i < scores.Length; i++)
            {
                // The number of rounds comes from the PlayerScore built on the sheet.
                // scores[i].Rounds needs at least that many entries or the indexer throws. The
                // one-round overload therefore fits only sheets with a single round.
                var rounds = play.PlayerScores[i].RoundScores;
                for (int r = 0; r < rounds.Count; r++)
                {
                    // Each round score is tied to the sheet round at the same position before its
                    // value is set.
                    rounds[r].RoundID = play.ScoreSheet.Rounds[r].ID;
                    rounds[r].Score = scores[i].Rounds[r];
                }
            }
            for (int i = 0; i < scores.Length; i++)
                play.PlayerScores[i].TotalScore = scores[i].Rounds.Sum();
            // The hook sees the finished scores and can change the play before it is saved.
            set?.Invoke(play);
            play.Save();
            return play;
        }

        /// <summary>The titles in the games list, in order.</summary>
        public static System.Collections.Generic.List<string> Rows(string screen) =>
            Regex.Matches(screen, @"(?m)^  \d+\. (.+?) \| Plays:").Select(m => m.Groups[1].Value).ToList();
    }
}
