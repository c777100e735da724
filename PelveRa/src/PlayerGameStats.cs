/*
 * Holds one player's or one group's statistics for a game: play and win counts, score extremes and
 * averages, with derived losses, win percentage, and best and average scores rounded to two
 * decimals. Because the class is itself a List of PlayerGameStats, one instance can act as a group
 * heading whose items are the child stats, flagged by IsGroup. Which score fields Best and Average
 * read depends on the attached ScoreSheets: for best-of round sheets they use the round figures
 * filled in by AddRoundStats, otherwise the per-play HighScore, LowScore and AverageScore.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.CommunityToolkit;

namespace PelveRa
{
    public class PlayerGameStats : List<PlayerGameStats>, INotifyPropertyChanged
    {
        private List<ScoreSheet> scoreSheets;
        [Ignore, JsonIgnore]
        public bool IsGroup { get; set; }
        [Ignore, JsonIgnore]
        public bool ShowGroupBest { get { return IsGroup && HasPoints; } }
        [Ignore, JsonIgnore]
        public bool HasPoints
        {
            get
            {
                if (ScoreSheets.IsNullOrEmpty())
                {
                    return false; 
                }
                // True when at least one attached sheet keeps points; with no sheets the result is
                // false.
                return ScoreSheets.Any(ss => ss.HasPoints);
            }
        }
        [Ignore, JsonIgnore]
        public bool ShowWinStats
        {
            get
            {
                if (ScoreSheets.IsNullOrEmpty())
                {
                    return false;
                }
                return ScoreSheets.Any(ss => ss.ShowWinStats);
            }
        }
        [Ignore, JsonIgnore]
        public List<ScoreSheet> ScoreSheets { 
            get
            {
                return scoreSheets;
            }
            set
            {
                scoreSheets = value;
                OnPropertyChanged();
            }
        }
        public string ParentStatName { get; set; }
        public string StatName { get; set; }
        public int PlayCount { get; set; }
        public int WinCount { get; set; }
        [Ignore, JsonIgnore]
        public int LossCount
        {
            get
            {
                // Every play that is not a win counts as a loss, so PlayCount 10 and WinCount 4
                // give 6.
                return PlayCount - WinCount;
            }
        }
        [Ignore, JsonIgnore]
        public double WinPercentage
        {
            get
            {
                // Returns 0 when there are no plays, which also avoids dividing by zero.
                if (WinCount == 0 || PlayCount == 0)
                {
                    return 0;
                }
                // Rounded to a whole percent with Math.Round's default to-even rule: 2 of 3 gives
                // 66.67 and so 67, while 1 of 8 gives 12.5 and so 12.
                return Math.Round((double)WinCount/PlayCount * 100, 0);
            }
        }
        [Ignore, JsonIgnore]
        public string WinPercentageString
        {
            get
            {
                return $"{WinPercentage}%";
            }
        }
        public decimal HighScore { get; set; }
        public decimal LowScore { get; set; }
        public decimal AverageScore { get; set; }
        [Ignore, JsonIgnore]
        public decimal Best
        {
            get
            {
                if (ScoreSheets.IsNullOrEmpty())
                {
                    return 0;
                }

                // Round figures are used only when some sheet both has rounds and scores best-of;
                // any sheet whose win condition is LowestScore makes the lower score the best.
                if (ScoreSheets.Any(ss => ss.HasRounds)) //aggregates the inner stats, which is a list of rounds
                {
                    if (ScoreSheets.Any(ss => ss.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                    {
                        if (ScoreSheets.Any(ss => ss.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore))
                        {
                            return decimal.Round(LowRoundScore,2);
                        }

                        return decimal.Round(HighRoundScore, 2);
                    }
                }

                if (ScoreSheets.Any(ss => ss.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore))
                {
                    return decimal.Round(LowScore, 2);
                }

                return decimal.Round(HighScore, 2);
            }
        }
        [Ignore, JsonIgnore]
        public decimal OverallBest { get; set; }
        [Ignore, JsonIgnore]
        public decimal Average
        {
            get
            {
                if (ScoreSheets.IsNullOrEmpty())
                {
                    return 0;
                }

                if (ScoreSheets.Any(ss => ss.HasRounds)) //aggregates the inner stats, which is a list of rounds
                {
                    if (ScoreSheets.Any(ss => ss.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                    {
                        // Best-of round sheets average the round scores rather than the whole-play
                        // totals.
                        return decimal.Round(AverageRoundScore,2);
                    }
                }

                return decimal.Round(AverageScore, 2);
            }
        }
        [Ignore, JsonIgnore]
        public int RoundCount { get; set; }
        [Ignore, JsonIgnore]
        public decimal HighRoundScore { get; set; }
        [Ignore, JsonIgnore]
        public decimal LowRoundScore { get; set; }
        [Ignore, JsonIgnore]
        public decimal AverageRoundScore { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
        public void AddRoundStats(PlayerGameStats roundStats)
        {
            // Copies from stats computed over rounds, where each round counted as a play, so that
            // object's PlayCount becomes RoundCount here.
            RoundCount = roundStats.PlayCount;
            HighRoundScore = roundStats.HighScore;
            LowRoundScore = roundStats.LowScore;
            AverageRoundScore = roundStats.AverageScore;
        }
        public override string ToString()
        {
            return StatName;
        }
    }
}
