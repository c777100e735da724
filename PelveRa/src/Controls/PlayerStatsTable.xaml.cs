/*
 * Shows per-player statistics for a single play, a game or a group as a table whose columns can be
 * re-sorted by tapping their headers. Each async Initialise overload fetches the stats through the
 * supplied GetData delegate, writes the play-count caption and passes the list, the score sheets,
 * a flag and the view-by names to the Initialise overload that takes the stats directly; the game
 * overload instead stops early when it gets no score sheets. The header handlers share the orderBy
 * field: each tap flips one column between ascending and descending, sorts every PlayerGameStats
 * entry's own contents by the same key and rebinds stackGroupStats to the reordered rows.
 * ShowWinStats, HasPoints, ShowGroupBest, ShowChildren and TextColor are derived from the score
 * sheets and the child-expansion state.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerStatsTable : ContentView
    {
        #region Members

        /// <summary>
        /// Delegate that fetches the stats; stored by the play and game overloads of Initialise,
        /// but not by the group overload.
        /// </summary>
        GetData getData { get; set; }

        /// <summary>
        /// Set only by the game overload; the play and group overloads pass null for all three
        /// filters to the delegate instead.
        /// </summary>
        private List<int> filterTags = null;
        private List<int> filterExpansions = null;
        private List<int> filterPlayerCounts = null;

        string[] ViewBy { get; set; }

        List<Play> Plays;

        public Play Play { get; set; }

        private Game game;

        /// <summary>
        /// Rows that the header handlers reorder; this must be non-null before any header is
        /// tapped, since every handler enumerates it with foreach.
        /// </summary>
        List<PlayerGameStats> Stats { get; set; }

        public List<ScoreSheet> ScoreSheets { get; set; }

        public bool IsGroup { get; set; }

        public List<PieSlice> VictoryCountPieChart = null;

        public bool ShowRoles { get; set; } = true;

        public bool ShowWinStats
        {
            get
            {
                // With no score sheets the win columns stay hidden, and Any is never called on a
                // null list.
                if (ScoreSheets.IsNullOrEmpty())
                    return false;

                // A single sheet that wants win stats is enough to show them for the whole table.
                return ScoreSheets.Any(ss => ss.ShowWinStats);
            }
        }

        public bool HasPoints
        {
            get
            {
                if (ScoreSheets.IsNullOrEmpty())
                    return false;

                return ScoreSheets.Any(ss => ss.HasPoints);
            }
        }

        /// <summary>
        /// The group-best column is shown only for a group whose sheets record points.
        /// </summary>
        public bool ShowGroupBest => IsGroup && HasPoints;
        
        private bool hasChildren = false;
        public bool HasChildren
        {
            get => hasChildren;
            set
            {
                if (hasChildren != value)
                {
                    hasChildren = value;
                    // TextColor depends on ShowChildren, which reads HasChildren, so bindings to
                    // TextColor are refreshed as well.
                    OnPropertyChanged("HasChildren");
                    OnPropertyChanged("TextColor");
                }
            }
        }

        private bool showChildren = false;
        public bool ShowChildren
        {
            // This stays false while there are no children, even if showChildren was set earlier;
            // a later change of HasChildren to true makes the stored value take effect.
            get => HasChildren && showChildren;
            set
            {
                if (showChildren != value)
                {
                    showChildren = value;
                    OnPropertyChanged("ShowChildren");
                    OnPropertyChanged("TextColor");
                }
            }
        }

        public Color TextColor
        {
            get
            {
                // Black while children are expanded, otherwise the app-wide plot text colour.
                return ShowChildren ? Color.Black : App.PlotTextColour.ToColour();
            }
        }

        #endregion

        #region Constructor

        public PlayerStatsTable()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handling

        public string CurrentType = "Players";
        /// <summary>
        /// Every Initialise overload passes this to the GetData delegate, so it has to be set
        /// before Initialise is called to affect the fetched stats.
        /// </summary>
        public bool combineRoles = false;

        #region Sort

        /// <summary>
        /// Each sortable column has an ascending and a descending member, and orderBy holds the
        /// last sort applied.
        /// </summary>
        public enum enOrderBy { Name, NameDesc, PlayCount, PlayCountDesc, WinCount, WinCountDesc, WinPct, WinPctDesc, LossCount, LossCountDesc, AvgHeader, AvgHeaderDesc, GBHeader, GBHeaderDesc, PBHeader, PBHeaderDesc };
        
        /// <summary>
        /// Because this starts as PlayCountDesc, the first tap on the play-count header sorts
        /// ascending.
        /// </summary>
        public enOrderBy orderBy = enOrderBy.PlayCountDesc;

        private void PlayerNameHeaderClicked(object sender, EventArgs e)
        {
            // Name is the only column whose first tap sorts ascending; a tap while already sorted
            // by Name ascending switches it to descending.
            if (orderBy == enOrderBy.Name) // Sort Descending
            {
                orderBy = enOrderBy.NameDesc;
                // Each entry's own contents are sorted first, so they follow the same key and
                // direction as the rows.
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.StatName.CompareTo(x.StatName));
                // OrderByDescending yields a new ordered sequence for the view; Stats itself keeps
                // its original order.
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.StatName);
            }
            else // Sort Ascending
            {
                orderBy = enOrderBy.Name;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.StatName.CompareTo(y.StatName));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.StatName);
            }            
        }

        private void WinPctHeaderClicked(object sender, EventArgs args)
        {
            // Numeric columns toggle the other way: any state except this column's descending
            // sort, including another column's sort, gives descending first, so the highest values
            // come to the top.
            if (orderBy == enOrderBy.WinPctDesc) // Sort Ascending
            {
                orderBy = enOrderBy.WinPct;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.WinPercentage.CompareTo(y.WinPercentage));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.WinPercentage);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.WinPctDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.WinPercentage.CompareTo(x.WinPercentage));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.WinPercentage);
            }
        }

        private void PlayCountHeaderClicked(object sender, EventArgs args)
        {
            // Reached on the very first tap, because orderBy starts as PlayCountDesc.
            if (orderBy == enOrderBy.PlayCountDesc) // Sort Ascending
            {
                orderBy = enOrderBy.PlayCount;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.PlayCount.CompareTo(y.PlayCount));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.PlayCount);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.PlayCountDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.PlayCount.CompareTo(x.PlayCount));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.PlayCount);
            }
        }

        private void WinCountHeaderClicked(object sender, EventArgs args)
        {
            if (orderBy == enOrderBy.WinCountDesc) // Sort Ascending
            {
                orderBy = enOrderBy.WinCount;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.WinCount.CompareTo(y.WinCount));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.WinCount);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.WinCountDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.WinCount.CompareTo(x.WinCount));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.WinCount);
            }
        }

        private void LoseCountHeaderClicked(object sender, EventArgs args)
        {
            if (orderBy == enOrderBy.LossCountDesc) // Sort Ascending
            {
                orderBy = enOrderBy.LossCount;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.LossCount.CompareTo(y.LossCount));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.LossCount);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.LossCountDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.LossCount.CompareTo(x.LossCount));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.LossCount);
            }
        }

        private void AvgHeaderClicked(object sender, EventArgs args)
        {
            if (orderBy == enOrderBy.AvgHeaderDesc) // Sort Ascending
            {
                orderBy = enOrderBy.AvgHeader;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.AverageScore.CompareTo(y.AverageScore));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.AverageScore);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.AvgHeaderDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.AverageScore.CompareTo(x.AverageScore));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.AverageScore);
            }
        }

        /// <summary>
        /// Same toggle as the other numeric columns, keyed on Best.
        /// </summary>
        private void GBHeaderClicked(object sender, EventArgs args)
        {
            if (orderBy == enOrderBy.GBHeaderDesc) // Sort Ascending
            {
                orderBy = enOrderBy.GBHeader;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.Best.CompareTo(y.Best));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.Best);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.GBHeaderDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.Best.CompareTo(x.Best));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.Best);
            }
        }

        /// <summary>
        /// Same toggle again, keyed on OverallBest.
        /// </summary>
        private void PBHeaderClicked(object sender, EventArgs args)
        {
            if (orderBy == enOrderBy.PBHeaderDesc) // Sort Ascending
            {
                orderBy = enOrderBy.PBHeader;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => x.OverallBest.CompareTo(y.OverallBest));
                stackGroupStats.ItemsSource = Stats.OrderBy(s => s.OverallBest);
            }
            else // Sort Descending
            {
                orderBy = enOrderBy.PBHeaderDesc;
                foreach (PlayerGameStats stats in Stats)
                    stats.Sort((x, y) => y.OverallBest.CompareTo(x.OverallBest));
                stackGroupStats.ItemsSource = Stats.OrderByDescending(s => s.OverallBest);
            }
        }

        #endregion

        #endregion

        #region Methods

        public async Task Initialise(DatabaseBase.enPlayerStats type, Play play, List<Play> plays, string[] viewBy, GetData data)
        {
            this.Play = play;
            Plays = plays;
            getData = data;

            // The play-level control is initialised and made visible before the stats are fetched,
            // so it shows while the delegate is still running.
            await playStatsControl.InitialiseAsync(play, plays, this);

            playStatsControl.IsVisible = true;

            var stats = await data(type, null, null, null, combineRoles);

            // The count comes from the first group-stats entry, or 0 when there is none; the
            // caption adds "s" only above 1, so 0 reads "0 play" and 3 reads "3 plays".
            var plays_ = play.PlayGroupStats.IsNullOrEmpty() ? 0 : play.PlayGroupStats[0].PlayCount;
            lblGroupPlays.Text = $"{plays_} play";
            if (plays_ > 1)
                lblGroupPlays.Text += "s";

            // The play's single sheet is wrapped in a one-item list; the flag passed here is
            // whether the game defines roles, whereas the other overloads pass whether any stat
            // has a non-zero Count.
            Initialise(stats, new List<ScoreSheet>() { play.ScoreSheet }, !play.Game.Roles.IsNullOrEmpty(), viewBy);
        }

        public async Task Initialise(DatabaseBase.enPlayerStats type, List<ScoreSheet> scoreSheets, Game game, string[] viewBy, GetData data,
            List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts)
        {
            // The empty-state text is set up front so that it is in place for the early return
            // below.
            lblNoPlays.Text = "No data for this game/filter combination.";

            // With no sheets nothing is fetched: the spinner stops, the table hides and the
            // message shows, while game, data and the filters keep their previous values.
            if (scoreSheets.IsNullOrEmpty())
            {
                chartLoader.IsRunning = false;
                stackGroupStats.IsVisible = false;
                lblNoPlays.IsVisible = true;
                return;
            }

            this.game = game;
            getData = data;
            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            var stats = await data(type, filterTags, filterExpansions, filterPlayerCounts, combineRoles);
            // The chart is shown only if at least one stat has a Count above 0; a null or empty
            // list gives false.
            var showChart = !stats.IsNullOrEmpty() && stats.Any(s => s.Count > 0);

            // The caption counts base-game and expansion plays together, so 4 and 2 give "6
            // plays".
            var plays = game.PlayCount + game.ExpansionPlayCount;
            lblGroupPlays.Text = $"{plays} play";
            if (plays > 1)
                lblGroupPlays.Text += "s";

            Initialise(stats, scoreSheets, showChart, viewBy);
        }

        private int PlayCount;

        public async Task Initialise(DatabaseBase.enPlayerStats type, List<ScoreSheet> scoreSheets, string[] viewBy, GetData data, int playCount)
        {
            // This overload never shows roles, and unlike the other two it does not store the data
            // delegate.
            ShowRoles = false;

            var stats = await data(type, null, null, null, combineRoles);
            var showChart = !stats.IsNullOrEmpty() && stats.Any(s => s.Count > 0);

            // A negative playCount means the count is taken from the first stat, or 0 when there
            // are none; for example, -1 with stats[0].PlayCount of 7 shows "7 plays".
            if (playCount < 0)
                playCount = stats.IsNullOrEmpty() ? 0 : stats[0].PlayCount;
            lblGroupPlays.Text = $"{playCount} play";
            if (playCount > 1)
                lblGroupPlays.Text += "s";

            // The resolved count is kept in a field, after any substitution above.
            PlayCount = playCount;
            Initialise(stats, scoreSheets, showChart, viewBy);
        }

        #endregion
    }
}
