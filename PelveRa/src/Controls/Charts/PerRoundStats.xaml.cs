using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

using Point = Xamarin.Forms.Point;
using System.Collections.Generic;
using System.Linq;
using Plugin.InAppBilling;
using OxyPlot.Xamarin.Forms;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PerRoundStats : ContentView, IStatsView
	{
        #region Private/public fields and properties

        public const string RoundCategory = "Round";
        public const string OverallCategory = "Total";

        /// <summary>
        /// The Game to create stats for
        /// </summary>
        private Game game;
        readonly SemaphoreSlim loadLock = new SemaphoreSlim(1, 1);
        public Game Game
		{
			get { return game; }
            set
            {
                // PropertyChanged is raised only when the game actually changes.
                if(this.game != value)
                {
                    this.game = value;
                    this.OnPropertyChanged(nameof(Game));
                }
            }
        }

        /// <summary>
        /// The names for the rounds scores graph items
        /// </summary>
        public List<BarSeriesLabel> PerRoundScores = null;

        /// <summary>
        /// Flag indicating if there have been any round scores to provide stats for
        /// </summary>
        private bool showRoundScoresStats = false;
        public bool ShowRoundScoresStats
        {
            get { return showRoundScoresStats; }
            set
            {
                // The visibility binding updates only when the flag actually changes.
                if (this.showRoundScoresStats != value)
                {
                    this.showRoundScoresStats = value;
                    this.OnPropertyChanged(nameof(ShowRoundScoresStats));
                }
            }
        }

        /// <summary>
        /// Flag to only create stats for wins (ignored if there are no scoresheets or all scoresheets are without winners
        /// </summary>
        private bool winOnly= false;
        public bool WinOnly
        {
            get { return winOnly; }
            set
            {
                if (winOnly != value)
                {
                    this.winOnly = value;
                    // Setting WinOnly reloads with the game, scoresheets and filters from the last
                    // LoadStats call. The result is not awaited.
                    LoadStats(Game, ScoreSheets, this.filterTags, this.filterExpansions, this.filterPlayerCounts, this.filterPlays).SafeFireAndForget(false);
                }
            }
        }

        /// <summary>
        /// The scoresheets used to create stats for
        /// </summary>
        public List<ScoreSheet> ScoreSheets { get; set; }

        /// <summary>
        /// Filter controls (input only)
        /// </summary>
        private List<int> filterTags = new();
        private List<int> filterExpansions = new();
        private List<int> filterPlayerCounts = new();
        private List<int> filterPlays = new();

        private List<Player> playersInChart = new();

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// Constructor
        /// </summary>
        public PerRoundStats()
        {
            InitializeComponent();
            // The view binds to itself, so the IsVisible binding in the XAML follows
            // ShowRoundScoresStats.
            this.BindingContext = this;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Calculate stats for the game provided and create the stats view
        /// </summary>
        public async Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // A null or empty list returns at once and leaves the previous chart, filters and
            // visibility unchanged.
            if (usedScoresheets.IsNullOrEmpty())
            {
                return;
            }
            this.Game = game;
            this.ScoreSheets = usedScoresheets;

            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            this.filterPlays = filterPlays;
            await loadLock.WaitAsync();
            loader.IsRunning = true;

            try
            {
                await Task.Run(() =>
                {
                    int i = 0;
                    if (usedScoresheets.Any(ss => ss.HasRounds))
                    {
                        // The win-only filter applies only when at least one scoresheet shows win
                        // stats. Otherwise every play is counted, even if WinOnly is set.
                        bool winOnly = this.WinOnly && usedScoresheets.Any(ss => ss.ShowWinStats);
                        List<PlayerGameStats> roundScores = App.Database.GetRoundStats(this.Game.ID, winOnly, this.filterTags, this.filterExpansions, this.filterPlayerCounts, this.filterPlays);
                        i = 0;
                        // The list is recreated on every load that has rounds, so series from an
                        // earlier load are not carried over.
                        PerRoundScores = new List<BarSeriesLabel>();

                        //Stats were found
                        if (!roundScores.IsNullOrEmpty())
                        {
                            // This is the highest average across all rounds. If no round averages
                            // above zero, no series are added, PerRoundScores stays empty and the
                            // section is hidden.
                            decimal maxScore = roundScores.Max(r => r.AverageScore);
                            //Stats with actual score data
                            if (maxScore > 0)
                            {
                                //Add a bar's worth of data for the round stats to be added
                                foreach (PlayerGameStats stat in roundScores)
                                {
                                    Round round = null;
                                    // The colour comes from the first scoresheet with a round
                                    // whose name matches exactly (case-sensitive). If no round
                                    // matches, the series keeps the model's default fill.
                                    foreach (ScoreSheet ss in usedScoresheets)
                                    {
                                        //Find the Round with the given stat name
                                        round = ss.Rounds.FirstOrDefault(r => r.Name.Equals(stat.StatName));
                                        if (round != null)
                                        {
                                            break;
                                        }
                                    }
                                    
                                    BarSeriesLabel series = new BarSeriesLabel(stat.StatName);

                                    //Set the colour
                                    if (round != null && round.HasColour)
                                    {
                                        // An alpha of 0.7 makes the round colour partly
                                        // transparent.
                                        Xamarin.Forms.Color formsColour = new Xamarin.Forms.Color(round.Color.R, round.Color.G, round.Color.B, 0.7);
                                        series.FillColor = formsColour.ToOxyColour();
                                    }

                                    //Load each bar and add the series to the list
                                    series.Items.Add(new BarItemLabel($"({stat.StatName})", (double)stat.LowScore, 0));
                                    // decimal.Round rounds halves to even, so 12.345 becomes
                                    // 12.34.
                                    series.Items.Add(new BarItemLabel($"({stat.StatName})", (double)decimal.Round(stat.AverageScore, 2), 1));
                                    series.Items.Add(new BarItemLabel($"({stat.StatName})", (double)stat.HighScore, 2));
                                    PerRoundScores.Add(series);
                                    i++;
                                }
                            }
                        }
                    }
                });

                // The chart is built after the background work finishes, not inside Task.Run.
                this.CreateBasicStatsChart();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
                // Any failure while loading or charting hides the whole section.
                ShowRoundScoresStats = false;
            }
            finally
            {
                // The busy indicator stops whether loading succeeded or failed.
                loader.IsRunning = false;
                loadLock.Release();
            }

            return;
        }

        /// <summary>
        /// Create a scores per round bar graph
        /// </summary>
        private void CreateBasicStatsChart()
        {
            if(!PerRoundScores.IsNullOrEmpty())
            {
                double minSize = 25;

                // A new model is created on every build, so series and axes from a previous load
                // are dropped rather than added to.
                this.chartRoundStats.Model = App.RootPage.BarModel("");

                //Add the axes
                CategoryAxis catAxis = App.RootPage.BarYAxis;
                chartRoundStats.Model.Axes.Add(catAxis);
                chartRoundStats.Model.Axes.Add(App.RootPage.BarXAxis);

                // Add and format the axes labels
                List<string> Categories = new()
                {
                    "Lowest",
                    "Average",
                    "Highest"
                };

                //Create the Total scores per round bars
                int seriesCount = 0;
                foreach (BarSeriesLabel series in PerRoundScores)
                {
                    chartRoundStats.Model.Series.Add(series);
                }
                // These names label the three bar positions on the category axis.
                catAxis.ItemsSource = Categories;

                //Set height based on number of rounds/players
                seriesCount = chartRoundStats.Model.Series.Count;

                // Set the height based on the number of players and rounds.
                chartRoundStats.HeightRequest = (seriesCount * minSize * Categories.Count) + ((Categories.Count - 1) * (catAxis.GapWidth * minSize)) + ((2 - Categories.Count) * minSize);

                chartRoundStats.Model.InvalidatePlot(true);
                ShowRoundScoresStats = true;
            }
            else
            {
                ShowRoundScoresStats = false;
            }
        }

        #endregion
    }
}
