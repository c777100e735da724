/*
 * Builds a horizontal bar chart of the lowest, average and highest scores for a game, split into
 * per-round and overall categories. LoadStats stores the sheets and filters, queries App.Database
 * on a background task to fill the three StatDictionary fields, then calls CreateBasicStatsChart
 * to turn them into OxyPlot bar series. Loads are serialised by a one-slot semaphore. Toggling
 * WinOnly reruns LoadStats with the stored game, sheets and filters. ShowScoresStats is raised for
 * XAML bindings and is set false when no chart is produced.
 */
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DB = PelveRa.DatabaseBase;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HighLowAvg : ContentView, IStatsView
    {
        /// <summary>
        /// Bar categories stamped on each GameStat; CreateBasicStatsChart also uses them as the
        /// y-axis items, with Round listed before Total.
        /// </summary>
        public const string RoundCategory = "Round";
        public const string OverallCategory = "Total";

        /// <summary>
        /// Last filters passed to LoadStats, kept so that a WinOnly change can repeat the same
        /// query.
        /// </summary>
        List<int> filterTags = new List<int>();
        List<int> filterExpansions = new List<int>();
        List<int> filterPlayerCounts = new List<int>();    // count played
        List<int> filterPlays = new List<int>();            // num plays
        Game game;
        /// <summary>
        /// Lets only one LoadStats run its queries and chart build at a time; later calls wait
        /// their turn.
        /// </summary>
        readonly SemaphoreSlim loadLock = new SemaphoreSlim(1, 1);

        public Game Game
        {
            get { return game; }
            set
            {
                if(game != value)
                {
                    game = value;
                    OnPropertyChanged();
                }
            }
        }
        public List<ScoreSheet> ScoreSheets { get; set; }

        /// <summary>
        /// Replaced with new instances on every load and keyed HighRound/HighTotal,
        /// AvgRound/AvgTotal and LowRound/LowTotal.
        /// </summary>
        public StatDictionary HighScores;   // highest
        public StatDictionary AvgScores;    // average
        public StatDictionary LowScores;    // lowest

        bool showScoresStats = false;

        public bool ShowScoresStats
        {
            get { return showScoresStats; }
            set
            {
                if(showScoresStats != value)
                {
                    showScoresStats = value;
                    OnPropertyChanged();
                }
            }
        }

        bool winOnly = false;
        /// <summary>
        /// Changing the value starts a fresh load with the stored state instead of raising a
        /// property change.
        /// </summary>
        public bool WinOnly
        {
            get { return winOnly; }
            set
            {
                if(winOnly != value)
                {
                    winOnly = value;
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget(false);
                }
            }
        }

        public HighLowAvg()
        {
            InitializeComponent();
            // Binds the XAML to this view's own properties, such as ShowScoresStats.
            BindingContext = this;
        }

        public async Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // When IsNullOrEmpty holds for the sheets, nothing is stored and the current chart is
            // left as it is.
            if (usedScoresheets.IsNullOrEmpty()) return;
            Game = game;
            ScoreSheets = usedScoresheets;
            // Stored before taking the lock, so a waiting call has already replaced these fields
            // by the time it runs.
            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            this.filterPlays = filterPlays;

            await loadLock.WaitAsync();
            loader.IsRunning = true;
            try
            {
                // The dictionaries are replaced before the background work starts, so a failed
                // load leaves them partly filled or empty.
                HighScores = new StatDictionary();
                AvgScores = new StatDictionary();
                LowScores = new StatDictionary();
                // The database queries run off the calling thread; the chart is built only after
                // they finish.
                await Task.Run(() =>
                {
                    if (usedScoresheets.Any(ss => ss.HasPoints))
                    {
                        // Win-only figures are requested only when WinOnly is set and at least one
                        // sheet has ShowWinStats.
                        bool winOnlyStats = WinOnly && usedScoresheets.Any(ss => ss.ShowWinStats);
                        // True when at least one sheet is not single-score.
                        bool allHaveRounds = usedScoresheets.Any(ss => !ss.SingleScore);

                        if (usedScoresheets.Any(ss => ss.HasRounds))
                        {
                            GameStat maxRound = App.Database.GetGameRoundStats(Game.ID, DB.enStatType.max, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (maxRound != null && maxRound.Value != null)
                            {
                                maxRound.BarCategory = RoundCategory;
                                // Keeps the text before the last hyphen and drops the space before
                                // it, e.g. "Alice - R2" has its last '-' at index 6, so
                                // Substring(0, 5) gives "Alice".
                                if (!allHaveRounds && maxRound.Label.Contains(" - ")) maxRound.Label = maxRound.Label.Substring(0, maxRound.Label.LastIndexOf('-') - 1).Trim();
                                HighScores.Add("HighRound", maxRound);
                            }

                            GameStat averageRound = App.Database.GetGameRoundStats(Game.ID, DB.enStatType.avg, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (averageRound != null && averageRound.Value != null)
                            {
                                averageRound.BarCategory = RoundCategory;
                                averageRound.Label = null;  // round averages are always working on a single round
                                AvgScores.Add("AvgRound", averageRound);
                            }

                            GameStat minRound = App.Database.GetGameRoundStats(Game.ID, DB.enStatType.min, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (minRound != null && minRound.Value != null)
                            {
                                minRound.BarCategory = RoundCategory;
                                if (!allHaveRounds && minRound.Label.Contains(" - ")) minRound.Label = minRound.Label.Substring(0, minRound.Label.LastIndexOf('-') - 1).Trim();
                                LowScores.Add("LowRound", minRound);
                            }
                        }

                        // Overall stats are queried when no sheet has rounds, or when some sheet
                        // uses the Aggregate round score.
                        if (!usedScoresheets.Any(ss => ss.HasRounds) || usedScoresheets.Any(ss => ss.RoundScoreEnum == ScoreSheet.enRoundScore.Aggregate))
                        {
                            // only show overall stats with rounds when aggregate is allowed
                            GameStat max = App.Database.GetGameStats(Game.ID, DB.enStatType.max, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (max != null && max.Value != null)
                            {
                                max.BarCategory = OverallCategory;
                                // The overall label is cleared only when every sheet is
                                // single-score; otherwise it is kept.
                                if (!allHaveRounds) max.Label = null;
                                HighScores.Add("HighTotal", max);
                            }

                            GameStat average = App.Database.GetGameStats(Game.ID, DB.enStatType.avg, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (average != null && average.Value != null)
                            {
                                average.BarCategory = OverallCategory;
                                average.Label = null;
                                AvgScores.Add("AvgTotal", average);
                            }

                            GameStat low = App.Database.GetGameStats(Game.ID, DB.enStatType.min, winOnlyStats, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                            if (low != null && low.Value != null)
                            {
                                low.BarCategory = OverallCategory;
                                if (!allHaveRounds) low.Label = null;
                                LowScores.Add("LowTotal", low);
                            }
                        }
                    }
                    return;
                });
                // Runs after the await, using the dictionaries that the background task has just
                // filled.
                CreateBasicStatsChart();
            }
            catch (Exception ex)
            {
                // On failure, the error is logged and the chart is hidden instead of the exception
                // being passed to the caller.
                Log.WriteError(ex, true);
                ShowScoresStats = false;
            }
            finally
            {
                loader.IsRunning = false;
                // The semaphore is released in finally so that a thrown query cannot block later
                // loads.
                loadLock.Release();
            }
        }

        void CreateBasicStatsChart()
        {
            // The averages decide whether anything is drawn; high and low stats without an average
            // produce no chart.
            if(!AvgScores.IsNullOrEmpty())
            {
                List<string> used = new List<string>();
                if (AvgScores.Any(s => s.Value.BarCategory == RoundCategory)) used.Add(RoundCategory);
                if (AvgScores.Any(s => s.Value.BarCategory == OverallCategory)) used.Add(OverallCategory);
                // Each bar is given 25 units of height.
                double barHeight = 50.0 / 2;
                if (used.Count > 0)
                {
                    // A new model is built on each call, so the series and axes from the previous
                    // load are discarded.
                    chartBasicStats.Model = App.RootPage.BarModel("", 11);
                    var yAxis = App.RootPage.BarYAxis;
                    chartBasicStats.Model.Axes.Add(App.RootPage.BarXAxis);
                    chartBasicStats.Model.Axes.Add(yAxis);
                    Color highColour = (Color)Application.Current.Resources["chartHighest"];
                    Color lowColour = (Color)Application.Current.Resources["chartLowest"];
                    // For games where every sheet is won by the lowest score, the two colours are
                    // swapped so that the best result keeps the "highest" colour.
                    if (ScoreSheets.All(ss => ss.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore))
                    {
                        highColour = (Color)Application.Current.Resources["chartLowest"];
                        lowColour = (Color)Application.Current.Resources["chartHighest"];
                    }

                    // Series are added in the order Low, Avg, High; each BarSeries call receives
                    // the same category list, so bars line up per category.
                    chartBasicStats.Model.Series.Add(LowScores.BarSeries("Low", lowColour, used));
                    chartBasicStats.Model.Series.Add(AvgScores.BarSeries("Avg", (Color)Application.Current.Resources["chartAverage"], used));
                    chartBasicStats.Model.Series.Add(HighScores.BarSeries("High", highColour, used));
                    int barCount = chartBasicStats.Model.Series.Count;
                    // The height adds bars per category plus one gap between categories and pads a
                    // single category to two slots. With 3 series and both categories, this is
                    // 3·25·2 + GapWidth·25; with one category it is 3·25 + 25 = 100.
                    chartBasicStats.HeightRequest = (barCount * barHeight * used.Count) + ((used.Count - 1) * (yAxis.GapWidth * barHeight)) + ((2 - used.Count) * barHeight);
                    yAxis.ItemsSource = used;
                    chartBasicStats.Model.InvalidatePlot(true);
                    ShowScoresStats = true;
                }
            }
            else
            {
                // When used is empty, ShowScoresStats is left unchanged; only an empty average set
                // hides the chart here.
                ShowScoresStats = false;
            }
        }
    }
}
