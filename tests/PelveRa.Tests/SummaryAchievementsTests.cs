/*
 * Seeds data through Seed and checks the achievements. One player and one won play unlock three
 * achievements worth 5 points each, and the list can then be re-sorted by score. Count-based
 * achievements unlock exactly at their goal. The theory runs Achievement.Check(false) directly
 * instead of opening the page.
 */
using System;
using System.Linq;
using Xunit;

namespace PelveRa.Tests
{
    public class SummaryAchievementsTests
    {
        [Fact]
        public void Achievements_ShowFirstGamePlayerAndPlayUnlockedWithScoreSortAndHelp()
        {
            var host = Boot.Start();
            var alice = Seed.Player("Alice");
            Seed.Play(Seed.Game("Azul"), DateTime.Now.AddHours(-1), (alice, 10, true));

            string screen = host.Run("menu Achievements");
            // Three completed achievements of 5 points each give 15, and 3 of the 30 give 10%.
            Assert.Contains("lblScore: \"15\"", screen);
            Assert.Contains("lblCompletion: \"3/30 (10%)\"", screen);
            Assert.Contains("1. 5 | Add a New Player | Completed: ", screen);
            Assert.Contains("18. 5 | Record a New Play | Completed: ", screen);
            Assert.Equal("15", App.MenuPage.lblScore.Text);

            // Tapping a listed achievement opens an alert, which has to be answered before the
            // next command reaches the page.
            Assert.Contains("-- Alert: New Player -- ", host.Run("row list 1"));
            host.Run("answer OK");
            host.Run("tap baseline_sort_white_18dp.png");
            screen = host.Run("answer Score");
            Assert.Contains("1. 100 | ", screen);
        }

        /// <summary>
        /// Each pair of rows sits one below and one at the goal: three players leave this
        /// achievement locked and four unlock it; four games played five times each leave the other
        /// one locked and five unlock it.
        /// </summary>
        [Theory]
        [InlineData(3, 0, "Good For A Game", false)]
        [InlineData(4, 0, "Good For A Game", true)]
        [InlineData(0, 4, "5x5", false)]
        [InlineData(0, 5, "5x5", true)]
        public void Achievement_UnlocksOnlyOnReachingItsGoal(int players, int gamesPlayedFiveTimes, string name, bool unlocked)
        {
            Boot.Start();
            for (int i = 0; i < players; i++)
                Seed.Player("Player " + i);
            // A game's five plays fall on consecutive days starting ten days ago at noon, so all
            // of them are in the past and on separate days.
            DateTime day = DateTime.Now.Date.AddDays(-10).AddHours(12);
            for (int g = 0; g < gamesPlayedFiveTimes; g++)
            {
                var game = Seed.Game("Game " + g);
                for (int p = 0; p < 5; p++)
                    Seed.Play(game, day.AddDays(p));
            }

            Achievement.Check(false);

            var achievement = Achievement.Achievements.Single(a => a.Name == name);
            Assert.Equal(unlocked, achievement.IsComplete);
            Assert.Equal(unlocked, achievement.Completion.StartsWith("Completed: "));
        }
    }
}
