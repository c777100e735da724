/*
 * Tests a game's statistics page against three seeded plays of one game whose sheet has two named
 * rounds; one play is a year back, with a third player and an expansion. Start seeds this data and
 * opens the games list. Each test opens the first row and checks labels, chart series or the
 * players table in the screen text. The last test exercises the pie-slice folding of
 * StatDictionary directly.
 */
using System;
using System.Linq;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>A game's statistics page, its tabs and filters.</summary>
    public class GamesStatsTests
    {
        /// <summary>
        /// A stat renders as two label lines in a row, its name and then its value, so this builds
        /// that exact pair.
        /// </summary>
        static string Value(string label, string value) => "Label: \"" + label + "\"\nLabel: \"" + value + "\"\n";

        /// <summary>Azul (two scoring rounds) with Crystal Mosaic in its group; Alice and Bob
        /// played twice today (12-7 and 9-15), and with Carol once a year ago, with the expansion.</summary>
        static Host.HostApp Start()
        {
            var host = Boot.Start();
            var expansion = Seed.Game("Crystal Mosaic");
            Seed.Game("Azul", g =>
            {
                g.ScoreSheets[0].AddRound("Walls");
                g.ScoreSheets[0].AddRound("Bonus");
                g.Expansions.Add(expansion);
            });
            var alice = Seed.Player("Alice");
            var bob = Seed.Player("Bob");
            var carol = Seed.Player("Carol");
            // Totals are 20, 21 and 5 a year ago, then 12 to 7 and 9 to 15 today.
            GamesSeed.Play("Azul", DateTime.Today.AddYears(-1), p => p.ExpansionPlays.Add(new ExpansionPlay(expansion, 0)),
                (alice, new decimal[] { 10, 10 }), (bob, new decimal[] { 10, 11 }), (carol, new decimal[] { 2, 3 }));
            GamesSeed.Play("Azul", DateTime.Today, null, (alice, new decimal[] { 5, 7 }), (bob, new decimal[] { 3, 4 }));
            GamesSeed.Play("Azul", DateTime.Today, null, (alice, new decimal[] { 4, 5 }), (bob, new decimal[] { 10, 5 }));
            host.Run("menu Games");
            return host;
        }

        [Fact]
        public void GameStats_OverviewCountsPlaysPlayersAndWins()
        {
            var host = Start();
            string screen = host.Run("row listView 1");

            Assert.StartsWith("== Azul ==", screen);
            Assert.Contains(Value("Plays", "3"), screen);
            Assert.Contains(Value("Players", "3"), screen);
            Assert.Contains(Value("Last played", DateTime.Today.ToString("dd MMM yyyy")), screen);
            // The second player has the top total in two of the three plays (21 to 20 and 15 to
            // 9), giving 2/3, shown rounded as 67%.
            Assert.Contains(Value("Most wins", "Bob 2/3 (67%)"), screen);
            Assert.Contains("Label: \"6 (Bob)\"", screen);          // largest margin, 15 to 9
            // Two plays had two players and one had three.
            Assert.Contains(": \"Player Counts\" | PieSeries: 2p 2, 3p 1", screen);
        }

        [Fact]
        public void GameStats_ChartsAndPlayersTabsShowScoresFromThePlays()
        {
            var host = Start();
            host.Run("row listView 1");
            string charts = host.Run("tab Charts");
            string players = host.Run("tab Players");

            // every round score (14) and every total (7), lowest, average and highest
            Assert.Contains("\"Low\" BarSeriesLabel: Round 2, Total 5 | \"Avg\" BarSeriesLabel: Round 6.36, Total 12.71 | \"High\" BarSeriesLabel: Round 11, Total 21", charts);
            // The first round's seven scores sum to 44 and the second's to 45, giving 6.29 and
            // 6.43. The second round's series comes first in the text.
            Assert.Contains("\"Bonus\" BarSeriesLabel: Lowest 3, Average 6.43, Highest 11 | \"Walls\" BarSeriesLabel: Lowest 2, Average 6.29, Highest 10", charts);
            // Each scatter series is one player's totals by play number, in the order the plays
            // were saved.
            Assert.Contains("ScatterSeries: 1:20, 2:12, 3:9 | ScatterSeries: 1:21, 2:7, 3:15 | ScatterSeries: 1:5", charts);
            // The two plays without an expansion count as "(none)".
            Assert.Contains("PieSeries: (none) 2, Crystal Mosaic 1", charts);
            // plays, win %, wins, average and best score
            Assert.Contains("1. Alice | 3 | 33% | 1 | 13.67 | 20", players);
            Assert.Contains("2. Bob | 3 | 67% | 2 | 14.33 | 21", players);
            Assert.Contains("3. Carol | 1 | 0% | 0 | 5 | 5", players);
        }

        /// <summary>
        /// Both date ranges drop the year-old play. The other cases open a filter list from tap #2,
        /// choose one entry and go back, leaving only the plays that match it.
        /// </summary>
        [Theory]
        [InlineData(new[] { "pick #1 Year" }, "2")]
        [InlineData(new[] { "pick #1 Last 30 days" }, "2")]
        [InlineData(new[] { "tap #2", "tap #3", "row listView 1", "back" }, "2")]          // expansions: (none)
        [InlineData(new[] { "tap #2", "tap #3", "row listView 2", "back" }, "1")]          // expansions: Crystal Mosaic
        [InlineData(new[] { "tap #2", "tap #4", "row listView 2", "back" }, "1")]          // player counts: 3
        [InlineData(new[] { "tap #2", "tap #5", "row listView 3", "back" }, "1")]          // players: Carol
        public void Filters_LimitThePlaysCounted(string[] commands, string plays)
        {
            var host = Start();
            host.Run("row listView 1");
            string screen = null;
            foreach (string command in commands)
                screen = host.Run(command);

            Assert.Contains(Value("Plays", plays), screen);
        }

        [Fact]
        public void PieSlices_FoldAllPastTheEighthIntoOther_TheSameOnEveryRead()
        {
            var stats = new StatDictionary();
            for (int i = 1; i <= 10; i++)
                stats.Add("Location " + i, 1);
            // The first read is discarded, and the second must give the same result, so reading
            // the slices may not change the stored counts.
            _ = stats.PieSlices;

            var slices = stats.PieSlices;
            // Ten entries of one each keep eight slices plus one "Other" that holds the remaining
            // two.
            Assert.Equal(9, slices.Count);
            Assert.Equal(2, slices.Single(s => s.Label == "Other").Value);
        }
    }
}
