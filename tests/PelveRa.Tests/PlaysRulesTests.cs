using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static PelveRa.ScoreSheet;

namespace PelveRa.Tests
{
    /// <summary>
    /// The rules behind recording a play: who wins, a player's total from round scores, the start
    /// player and turn order, and what deleting a play removes and updates. Scores are set as the
    /// scoresheet's entries set them; plays are saved and deleted as the play pages do.
    /// </summary>
    public class PlaysRulesTests
    {
        /// <summary>A play on a sheet of the given rules, with players A, B, C... (letters of
        /// names), each score bound to the play as the scoresheet binds it.</summary>
        static Play NewPlay(ScoreSheet sheet, string names)
        {
            var play = new Play { ScoreSheet = sheet, PlayerScores = new List<PlayerScore>() };
            foreach (char name in names)
                play.PlayerScores.Add(new PlayerScore(play, new Player { Name = name.ToString() }, sheet));
            return play;
        }

        static string Winners(Play play) => string.Concat(play.PlayerScores.Where(ps => ps.Victory).Select(ps => ps.Player.Name));

        [Theory]
        [InlineData(enWinCondition.HighestScore, 0, "", "12,7,3", "A")]
        [InlineData(enWinCondition.HighestScore, 0, "", "9,9,3", "AB")]
        [InlineData(enWinCondition.HighestScore, 0, "", "5,5,5", "")]
        [InlineData(enWinCondition.HighestScore, 0, "C", "12,7,3", "A")]
        [InlineData(enWinCondition.LowestScore, 0, "", "12,7,3", "C")]
        [InlineData(enWinCondition.TargetScore, 7, "", "12,7,3", "A")]
        [InlineData(enWinCondition.TargetScore, 2, "", "12,7,3", "ABC")]
        [InlineData(enWinCondition.NoWinner, 0, "", "12,7,3", "")]
        [InlineData(enWinCondition.Manual, 0, "", "12,7,3", "")]
        [InlineData(enWinCondition.Manual, 0, "C", "12,7,3", "C")]
        public void Winner_FollowsTheWinCondition(enWinCondition condition, int target, string tapped, string scores, string winners)
        {
            var play = NewPlay(new ScoreSheet { WinConditionEnum = condition }, "ABC");
            play.TargetScore = target;
            // The user taps a winner icon first, then types the scores.
            foreach (char name in tapped)
                play.PlayerScores.Single(ps => ps.Player.Name == name.ToString()).Victory = true;
            var values = scores.Split(',').Select(decimal.Parse).ToList();
            for (int i = 0; i < values.Count; i++)
                play.PlayerScores[i].TotalScore = values[i];

            Assert.Equal(winners, Winners(play));
        }

        [Fact]
        public void Winner_InTeams_TeammatesShareTheScoreAndTheWin()
        {
            var play = NewPlay(new ScoreSheet(), "ABC");
            play.PlayerScores[0].Team = play.PlayerScores[2].Team = "Team 1";
            play.PlayerScores[1].Team = "Team 2";

            play.PlayerScores[0].TotalScore = 10;
            play.PlayerScores[1].TotalScore = 8;

            Assert.Equal(10m, play.PlayerScores[2].TotalScore);
            Assert.Equal("AC", Winners(play));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Winner_InACoopPlay_EveryPlayerTakesTheCoopResultWhenSaved(bool won)
        {
            Boot.Start();
            var game = new Game("Spirit Island");
            game.ScoreSheets[0].IsCoop = true;
            game.Save(null);
            var play = new Play(game);
            foreach (string name in new[] { "Alice", "Bob" })
            {
                var player = new Player { Name = name };
                App.Database.SaveItem(player);
                play.PlayerScores.Add(new PlayerScore(play, player, play.ScoreSheet));
            }
            // The co-op result is tapped first, then the scores are typed.
            play.CoopVictory = won;
            play.PlayerScores[0].TotalScore = 20;
            play.PlayerScores[1].TotalScore = 10;

            play.Save();

            Assert.All(App.Database.GetPlayerScores(play), ps => Assert.Equal(won, ps.Victory));
            Assert.Equal(won ? 2 : 0, Regex.Matches(App.Database.GetPlay(play.ID).PlayerString, "<strong>").Count);
        }

        /// <summary>Three rounds R1-R3; A scores the first list, B the second, as typed round by
        /// round into the scoresheet.</summary>
        [Theory]
        [InlineData(enRoundScore.Aggregate, "4,5,3", "1,6,1", 12, 8)]
        [InlineData(enRoundScore.BestOf, "4,5,3", "1,6,1", 2, 1)]
        [InlineData(enRoundScore.Aggregate, "4,,3", "-1,0,", 7, -1)]
        public void TotalScore_ComesFromTheRoundScores(enRoundScore rule, string a, string b, int totalA, int totalB)
        {
            var sheet = new ScoreSheet { RoundScoreEnum = rule };
            for (int id = 1; id <= 3; id++)
                sheet.Rounds.Add(new Round { ID = id, Name = "R" + id });
            var play = NewPlay(sheet, "AB");
            foreach (var (ps, scores) in new[] { (play.PlayerScores[0], a), (play.PlayerScores[1], b) })
            {
                var values = scores.Split(',');
                for (int i = 0; i < 3; i++)
                {
                    ps.RoundScores[i].RoundID = sheet.Rounds[i].ID;
                    if (values[i] != "")
                        ps.RoundScores[i].Score = decimal.Parse(values[i]);
                }
            }

            Assert.Equal((totalA, totalB), ((int)play.PlayerScores[0].TotalScore, (int)play.PlayerScores[1].TotalScore));
            Assert.Equal("A", Winners(play));
        }

        /// <summary>Turn orders of A, B, C (and their teams); the start player the play reads from
        /// them, and the player list as the Plays list shows it.</summary>
        [Theory]
        [InlineData("2,3,1", ",,", false, "C", "<u>C</u>, A, B")]
        [InlineData("1,0,0", ",,", false, "A", "<u>A</u>, B, C")]
        [InlineData("0,0,0", ",,", false, null, "A, B, C")]
        [InlineData("1,2,1", "Team 1,Team 2,Team 1", false, "Team 1", "<u>A</u>, <u>C</u>, B")]
        [InlineData("2,1,2", "Team 1,Team 2,Team 1", true, "Team 2", "<u>B</u>, A, C")]
        public void StartPlayer_AndPlayerOrder_FollowTheTurnOrder(string orders, string teams, bool inTeams, string startPlayer, string players)
        {
            var play = NewPlay(new ScoreSheet(), "ABC");
            var order = orders.Split(',').Select(int.Parse).ToList();
            var team = teams.Split(',');
            for (int i = 0; i < 3; i++)
            {
                play.PlayerScores[i].TurnOrder = order[i];
                play.PlayerScores[i].Team = team[i] == "" ? null : team[i];
            }

            play.SetStartPlayer(inTeams);
            Play.CreateDetailedPlayerStrings(new List<Play> { play }, false);

            Assert.Equal(startPlayer, play.StartPlayer);
            Assert.Equal(players, play.PlayerString);
        }

        /// <summary>Two plays of Azul (with Catan as an expansion in the later one); deleting
        /// the later one, then the other, as Play Info deletes a play.</summary>
        [Fact]
        public void Delete_RemovesThePlaysRows_GameAndPlayersFallBackToTheEarlierPlay()
        {
            Boot.Start();
            var azul = new Game("Azul");
            azul.Save(null);
            var catan = new Game("Catan");
            catan.Save(null);
            var role = new Role("Red") { GameID = azul.ID };
            App.Database.SaveItem(role);
            var tag = new Tag(azul.ID, "Win: Tiles");
            App.Database.SaveItem(tag);
            var alice = new Player { Name = "Alice" };
            App.Database.SaveItem(alice);

            Play Record(DateTime date, bool extras)
            {
                var play = new Play(azul) { DateTime = date };
                var score = new PlayerScore(play, alice, play.ScoreSheet) { TotalScore = 12 };
                play.PlayerScores.Add(score);
                if (extras)
                {
                    score.Roles.Add(role);
                    play.Tags.Add(tag);
                    play.ExpansionPlays.Add(new ExpansionPlay(catan, 0));
                }
                play.Save();
                return play;
            }
            var earlier = Record(new DateTime(2026, 12, 10), false);
            var later = Record(new DateTime(2026, 12, 12), true);
            Assert.Equal((2, 1), (Stored<Game>(azul.ID).PlayCount, Stored<Game>(catan.ID).ExpansionPlayCount));

            Delete(later);

            Assert.Null(App.Database.GetPlay(later.ID));
            Assert.Single(DatabaseBase.Database.Table<PlayerScore>());
            Assert.Empty(DatabaseBase.Database.Table<PlayerScoreRole>());
            Assert.Empty(DatabaseBase.Database.Table<PlayTag>());
            Assert.Empty(DatabaseBase.Database.Table<ExpansionPlay>());
            Assert.Equal((1, earlier.DateTime), (Stored<Game>(azul.ID).PlayCount, Stored<Game>(azul.ID).LastPlayDateTime));
            Assert.Equal((0, new DateTime(0)), (Stored<Game>(catan.ID).ExpansionPlayCount, Stored<Game>(catan.ID).LastPlayDateTime));
            Assert.Equal((1, earlier.DateTime), (Stored<Player>(alice.ID).PlayCount, Stored<Player>(alice.ID).LastPlayDateTime));
            Assert.Single(DatabaseBase.Database.Table<Role>());
            Assert.Single(DatabaseBase.Database.Table<Tag>());

            Delete(earlier);

            Assert.Empty(DatabaseBase.Database.Table<Play>());
            Assert.Empty(DatabaseBase.Database.Table<PlayerScore>());
            Assert.Equal((0, new DateTime(0)), (Stored<Game>(azul.ID).PlayCount, Stored<Game>(azul.ID).LastPlayDateTime));
            Assert.Equal((0, new DateTime(0)), (Stored<Player>(alice.ID).PlayCount, Stored<Player>(alice.ID).LastPlayDateTime));
        }

        static T Stored<T>(int id) where T : new() => DatabaseBase.Database.Find<T>(id);

        /// <summary>Deletes a play as Play Info does: the play as it loads it, then Play.Delete.</summary>
        static void Delete(Play saved)
        {
            var play = App.Database.GetPlay(saved.ID);
            play.LoadData();
            // Off the app's main loop, which is not running while the test waits.
            System.Threading.Tasks.Task.Run(() => play.Delete()).GetAwaiter().GetResult();
        }
    }
}
