/*
 * Charts each player's total score against the order of plays for one game as an OxyPlot scatter
 * plot. LoadStats stores the game, score sheets and filter lists, reads scores from App.Database
 * on a worker task, and builds one list of points per player. It then fills the player picker and
 * calls CreateScoresOverChart to rebuild the chart model. The win-only setter, the player picker
 * and the filter checkbox each redraw the chart: the first reloads with the stored filters, the
 * other two rebuild from the loaded points.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScoresPerPlay : ContentView, IStatsView
    {
        private Game game;
        /// <summary>
        /// Lets only one LoadStats run past its wait at a time, so overlapping reloads cannot fill
        /// ScoresOverTime and playersInChart together.
        /// </summary>
        readonly SemaphoreSlim loadLock = new SemaphoreSlim(1, 1);
        private int selectedPlayerID;
        /// <summary>
        /// Keyed by player ID; each point has the play's running index as X and that player's total
        /// score as Y.
        /// </summary>
        public Dictionary<int, List<ScatterPoint>> ScoresOverTime;
        private bool showScoresOverTime;
        private bool winOnly;
        /// <summary>
        /// One-shot flag: when set, the next picker selection change is ignored and the flag is
        /// cleared.
        /// </summary>
        private bool dontRefresh;

        public Game Game { get => game; set { if (game != value) { game = value; OnPropertyChanged(nameof(Game)); } } }
        public bool ShowScoresOverTime { get => showScoresOverTime; set { if (showScoresOverTime != value) { showScoresOverTime = value; OnPropertyChanged(nameof(ShowScoresOverTime)); } } }
        public List<ScoreSheet> ScoreSheets { get; set; }
        public bool WinOnly { 
            get => winOnly; 
            set 
            { 
                if (winOnly != value) 
                { 
                    winOnly = value;
                    // Reloads with the filters kept from the last LoadStats call, so changing
                    // WinOnly keeps the current filtering.
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                } 
            }
        }

        /// <summary>
        /// Hold the filters from the last LoadStats call so the WinOnly setter can reload with
        /// them.
        /// </summary>
        private List<int> filterTags = new List<int>();
        private List<int> filterExpansions = new List<int>();
        private List<int> filterPlayerCounts = new List<int>();
        private List<int> filterPlays = new List<int>();
        private List<Player> playersInChart = new List<Player>();

        public ScoresPerPlay()
        {
            InitializeComponent();

            BindingContext = this;
        }

        public async Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // On null or empty sheets it returns before any field is stored, so the previous state
            // and chart remain.
            if (usedScoresheets.IsNullOrEmpty())
                return;

            Game = game;
            ScoreSheets = usedScoresheets;
            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            this.filterPlays = filterPlays;
            await loadLock.WaitAsync();
            loader.IsRunning = true;

            try
            {
                ScoresOverTime = new Dictionary<int, List<ScatterPoint>>();
                await Task.Run(() =>
                {
                    if (usedScoresheets.Any(ss => ss.HasPoints))
                    {
                        // Win-only filtering applies only if at least one sheet has ShowWinStats
                        // set.
                        var winOnly = WinOnly && usedScoresheets.Any(ss => ss.ShowWinStats);
                        var players = App.Database.GetPlayers();
                        var scores = App.Database.GetScoresByGame(Game.ID, winOnly, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                        var i = 0;
                        var lastPlayID = -1;

                        foreach (var ps in scores)
                        {
                            // Consecutive rows with the same PlayID share one X value, and a new
                            // PlayID advances it, so rows for plays 5, 5, 8 get X values 1, 1, 2.
                            if (ps.PlayID != lastPlayID)
                            {
                                i++;
                                lastPlayID = ps.PlayID;
                            }

                            // Rows without a total score add no point, but their player can still
                            // be added to the picker list below.
                            if (ps.TotalScore.HasValue)
                            {
                                if (!ScoresOverTime.ContainsKey(ps.PlayerID))
                                    ScoresOverTime.Add(ps.PlayerID, new List<ScatterPoint>());

                                ScoresOverTime[ps.PlayerID].Add(new ScatterPoint(i, (double)ps.TotalScore.Value));
                            }

                            if (!playersInChart.Any(p => p.ID == ps.PlayerID) && players.Any(p => p.ID == ps.PlayerID))
                                playersInChart.Add(players.First(p => p.ID == ps.PlayerID));
                        }
                    }
                });

                pickerPlayers.ItemsSource = playersInChart;
                // With no player chosen yet (ID 0), the first charted player becomes the
                // selection.
                if (selectedPlayerID == 0 && playersInChart.Count > 0)
                    selectedPlayerID = playersInChart[0].ID;
                pickerPlayers.SelectedIndex = playersInChart.FindIndex(p => p.ID == selectedPlayerID);

                CreateScoresOverChart();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
                // A failed load is logged and the chart is hidden, not shown with partial data.
                ShowScoresOverTime = false;
            }
            finally
            {
                loader.IsRunning = false;
                // Released in finally so a failed load does not block later loads.
                loadLock.Release();
            }
        }

        private void CreateScoresOverChart()
        {
            // With no points at all, the chart is hidden, which also covers the case where no
            // sheet has points.
            if (ScoresOverTime.IsNullOrEmpty())
            {
                ShowScoresOverTime = false;
                return;
            }

            chartScoresOverTime.Model = App.RootPage.BarModel();
            chartScoresOverTime.Model.PlotAreaBorderColor = OxyColors.Gray;
            chartScoresOverTime.Model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
            // The X range runs to one past the highest play index, so the last play's points are
            // not drawn on the edge.
            var xAxis = App.RootPage.LinearXAxis(0, ScoresOverTime.Max(d => d.Value.Max(s => s.X)) + 1);
            // Spacing grows with the axis maximum: a maximum of 13 falls in the middle band and
            // gets 14.
            if (xAxis.Maximum < 10)
                xAxis.IntervalLength = 7;
            else if (xAxis.Maximum < 100)
                xAxis.IntervalLength = 14;
            else
                xAxis.IntervalLength = 21;
            xAxis.MinimumMajorStep = 1;
            chartScoresOverTime.Model.Axes.Add(xAxis);
            // Bounds are one above the highest score and one below the lower of zero and the
            // lowest score: scores 5 to 40 give 41 and -1, and scores -3 to 40 give 41 and -4.
            var yAxis = App.RootPage.ColumnYAxis(ScoresOverTime.Max(d => d.Value.Max(s => s.Y)) + 1, Math.Min(0, ScoresOverTime.Min(d => d.Value.Min(s => s.Y))) - 1);
            foreach (var score in ScoresOverTime)
            {
                // When the filter box is checked, only the selected player's series is drawn;
                // otherwise every player's is.
                if (!cbFilter.IsChecked || selectedPlayerID == score.Key)
                    chartScoresOverTime.Model.Series.Add(new ScatterSeries { ItemsSource = score.Value, MarkerType = MarkerType.Circle });
            }

            chartScoresOverTime.Model.Axes.Add(yAxis);
            chartScoresOverTime.Model.InvalidatePlot(true);

            ShowScoresOverTime = true;
        }

        private void pickerPlayers_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (dontRefresh)
            {
                dontRefresh = false;
                return;
            }

            // Stores the newly picked player and redraws from the loaded points without querying
            // again.
            if (pickerPlayers.SelectedItem is Player player)
            {
                selectedPlayerID = player.ID;
                CreateScoresOverChart();
            }
        }

        private void cbFilter_CheckedChanged(object sender, CheckedChangedEventArgs e) => CreateScoresOverChart();
    }
}
