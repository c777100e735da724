/*
 * Counts how often each expansion of a game was used across its plays and shows the result as a
 * chart, with a checkbox per expansion title to leave titles out. LoadStats stores the game, score
 * sheets and filters it is given, counts expansion uses on a background thread into a
 * StatDictionary, then rebuilds the checkbox panel and calls CreateChart. The ShowNone and WinOnly
 * setters and every checkbox change rerun LoadStats with the stored values, so those reruns depend
 * on an earlier LoadStats call. A version counter lets only the newest run publish its results and
 * stop the loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpansionPlayStats : ContentView, IStatsView
    {
        #region Private fields

        /// <summary>
        /// Number of plays counted by the latest load that was not superseded; CreateChart compares
        /// it with Stats.Sum to pick a pie or a bar chart.
        /// </summary>
        private int playCount;
        private Game game;

        #endregion

        #region Private Fields

        /// <summary>
        /// Filter lists handed to the database query; each LoadStats call replaces them by
        /// reference so later reruns reuse them.
        /// </summary>
        private List<int> filterTags = new List<int>();
        private List<int> filterExpansions = new List<int>();
        private List<int> filterPlayerCounts = new List<int>();
        private List<int> filterPlays = new List<int>();

        #endregion

        #region Public Properties

        public Game Game
        {
            get => game;
            set
            {
                if (game != value)
                {
                    game = value;
                    OnPropertyChanged();
                }
            }
        }

        public List<ScoreSheet> ScoreSheets { get; set; }

        /// <summary>
        /// Result of the latest load that was not superseded; CreateChart reads it.
        /// </summary>
        public StatDictionary Stats;

        private bool show;

        public bool Show
        {
            get => show;
            set
            {
                if (show != value)
                {
                    show = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts true, so plays with no expansion rows are counted under "(none)" unless turned
        /// off.
        /// </summary>
        private bool showNone = true;
        public bool ShowNone
        {
            get => showNone;
            set
            {
                if (showNone != value)
                {
                    showNone = value;
                    // Reloads without awaiting, using the stored game, sheets and filters.
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                }
            }
        }

        private bool winOnly;
        public bool WinOnly
        {
            get => winOnly;
            set
            {
                if (winOnly != value)
                {
                    winOnly = value;
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                }
            }
        }

        #endregion

        #region Constructors

        public ExpansionPlayStats()
        {
            InitializeComponent();

            // Makes this view its own binding source, so the XAML can bind to properties such as
            // Show and Game.
            BindingContext = this;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Titles whose checkbox the user cleared; it outlives each reload, so the rebuilt
        /// checkboxes take their state from it.
        /// </summary>
        private HashSet<string> ignoredExpansions = new HashSet<string>();

        /// <summary>
        /// Bumped by each LoadStats call; a run whose number is no longer current discards its
        /// results.
        /// </summary>
        private int loadVersion;

        public async Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // Returns before Game or the panel is touched, so an empty sheet list leaves the
            // previous chart as it was.
            if (usedScoresheets.IsNullOrEmpty()) return;

            Game = game;

            if (Game == null || !Game.HasExpansions)
            {
                Show = false;
                return;
            }

            ScoreSheets = usedScoresheets;
            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            this.filterPlays = filterPlays;

            // If another call starts while this one awaits the background task, this run later
            // sees version != loadVersion and drops its results.
            int version = ++loadVersion;
            loader.IsRunning = true;
            playCount = 0;
            try
            {
                // Handlers are detached before the panel is cleared, so removed checkboxes keep no
                // subscription to the reload handler.
                foreach (View view in pnlTagList.Children)
                {
                    if (view is StackLayout s)
                    {
                        foreach (View v in s.Children)
                        {
                            if (v is CheckBox cb)
                            {
                                cb.CheckedChanged -= FilterCheck_CheckedChanged;
                            }
                        }
                    }
                }

                pnlTagList.Children.Clear();

                var addedExpansionPlays = new HashSet<string>();
                
                bool hasExpansionPlays = false;

                StatDictionary stats = null;
                int count = 0;
                // Snapshot for the background task, because checkbox events on the UI thread can
                // change ignoredExpansions while it runs.
                var ignored = new HashSet<string>(ignoredExpansions);

                await Task.Run(() =>
                {
                    stats = new StatDictionary();
                    List<ExpansionPlay> allEPs = App.Database.GetExpansionPlaysByBaseGame(game, filterTags, filterExpansions, filterPlayerCounts, filterPlays);
                    if (!allEPs.IsNullOrEmpty())
                    {
                        // The win-only filter applies only if at least one used sheet shows win
                        // stats, and below only to plays whose sheet is among the used sheets.
                        bool doWin = WinOnly && usedScoresheets.Any(ss => ss.ShowWinStats);

                        foreach (Play play in Game.Plays)
                        {
                            ScoreSheet s = usedScoresheets.FirstOrDefault(s => s.ID == play.ScoreSheetID);
                            if (doWin && s != null)
                            {
                                // A lost co-op play is skipped; a competitive play is skipped only
                                // if it has player scores and none of them won, so a play with no
                                // scores is still counted.
                                if (s.IsCoop && !play.CoopVictory) continue;

                                if (!play.PlayerScores.IsNullOrEmpty())
                                {
                                    if (!play.PlayerScores.Any(ps => ps.Victory)) continue;
                                }
                            }

                            List<ExpansionPlay> eps = allEPs.Where(e => e.PlayID == play.ID).ToList();
                            if(!eps.IsNullOrEmpty())
                            {
                                // The list stored on the play is what the checkbox pass after the
                                // await reads.
                                play.ExpansionPlays = eps;
                            }

                            // A play adds at most one to count but one to each non-ignored
                            // expansion it used. For example, a play with expansions A and B adds
                            // 1 to A and 1 to B and 1 to count, so Stats.Sum (2) exceeds playCount
                            // (1).
                            bool playAdded = false;

                            if (!eps.IsNullOrEmpty())
                            {
                                // Set even when every expansion of the play is ignored, so the
                                // view stays visible and the unchecked boxes remain available to
                                // re-enable.
                                hasExpansionPlays = true;                                
                                foreach (ExpansionPlay ep in eps)
                                {
                                    if (!ignored.Contains(ep.Game.ExpansionTitle))
                                    {
                                        playAdded = true;
                                        stats.Add(ep.Game.ExpansionTitle, 1);
                                    }
                                }

                                if (playAdded)
                                    count++;
                            }
                            else if(ShowNone)
                            {
                                stats.Add("(none)", 1);
                                count++;
                            }
                        }
                    }
                });

                // A superseded run leaves Stats, playCount and the panel to the newer run; the
                // finally block also leaves the loader to it.
                if (version != loadVersion) return;

                Stats = stats;
                playCount = count;

                if(!hasExpansionPlays)
                {
                    Show = false;
                    return;
                }
                else
                {
                    var fontSize = 11;
                    if (App.IsASmallDevice) fontSize = 9;

                    // Checkboxes are built from all expansion plays, ignored titles included, each
                    // title once.
                    if (!Game.Plays.IsNullOrEmpty())
                    {
                        foreach (Play play in Game.Plays)
                        {
                            if (!play.ExpansionPlays.IsNullOrEmpty())
                            {
                                foreach (ExpansionPlay ep in play.ExpansionPlays)
                                {
                                    if (!addedExpansionPlays.Contains(ep.Game.ExpansionTitle))
                                    {
                                        addedExpansionPlays.Add(ep.Game.ExpansionTitle);

                                        var tagLabel = new Label()
                                        {
                                            Text = ep.Game.ExpansionTitle,
                                            FontSize = fontSize,
                                            VerticalTextAlignment = TextAlignment.Center,
                                            Margin = new Thickness(0, -2, 0, -7)
                                        };

                                        // Checked state comes from the live set, so titles the
                                        // user cleared stay unchecked after a reload.
                                        var chk = new CheckBox() { IsChecked = !ignoredExpansions.Contains(tagLabel.Text), Margin = new Thickness(0, -2, 0, -7) };

                                        // Subscribed after IsChecked is set, so setting the
                                        // initial state does not trigger a reload.
                                        chk.CheckedChanged += FilterCheck_CheckedChanged;

                                        var stack = new StackLayout()
                                        {

                                            Orientation = StackOrientation.Horizontal,
                                            Children =
                                        {
                                            chk, tagLabel
                                        },
                                            Padding = 0,
                                            Margin = 0,
                                            Spacing = -5
                                        };

                                        pnlTagList.Children.Add(stack);
                                    }
                                }
                            }
                        }
                    }

                    CreateChart();
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the view hidden; the finally block still stops the
                // loader if this run is current.
                Log.WriteError(ex);
                Show = false;
            }
            finally
            {
                if (version == loadVersion)
                    loader.IsRunning = false;
            }
        }

        private void CreateChart()
        {
            // The sums match only when each counted play added exactly one to the stats, so the
            // slices are shares of plays. For example, 10 plays with 6 using A and 4 using none
            // give a sum of 10 and a pie.
            if (Stats.Sum == playCount)
            {
                var s = App.RootPage.PieSeries(Stats.PieSlices);
                // In OxyPlot's pie label format {2} is the slice percentage and {0} its label, so
                // each slice shows the rounded percent and the title.
                s.InsideLabelFormat = "{2:0}% ({0})";

                legend.Refresh(s, reverse: false);

                chartPie.Model = App.RootPage.PieModel();
                chartPie.Model.Series.Add(s);

                Show = true;

                pnlPie.IsVisible = true;

                chartBar.IsVisible = false;
            }
            else
            {
                // Each bar row gets 25 units, so the chart's height grows with the number of
                // titles.
                const double height = 25;

                chartBar.Model = App.RootPage.BarModel();

                var cat = App.RootPage.BarYAxis;
                chartBar.Model.Axes.Add(cat);
                chartBar.Model.Axes.Add(App.RootPage.BarXAxis);

                var labels = new List<string>();

                var s = new BarSeriesLabel("Count");

                foreach (var stat in Stats.Values.OrderBy(s => s.Value))
                {
                    var label = stat.Label;
                    // Titles longer than the limit are cut to their first 17 characters plus an
                    // ellipsis.
                    if (label.Length > App.MAX_AXIS_LABEL_LENGTH) label = label.Substring(0, 17) + "...";
                    labels.Add(label);
                    // The category index is the label's position in labels, which becomes the axis
                    // ItemsSource below; the "/N" text shows the play total, for example "/8" when
                    // 8 plays were counted.
                    s.Items.Add(new BarItemLabel(string.Format("/{0}", playCount), (double)stat.Value, labels.IndexOf(label)));
                }

                chartBar.Model.Series.Add(s);

                cat.ItemsSource = labels;

                chartBar.HeightRequest = height * labels.Count;
                // Passing true makes the model re-read its series data before redrawing.
                chartBar.Model.InvalidatePlot(true);

                Show = true;

                pnlPie.IsVisible = false;

                chartBar.IsVisible = true;
            }
        }

        private void FilterCheck_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Runs on the main thread, toggling the title of the label that sits in the same row
            // as the checkbox.
            Dispatcher.BeginInvokeOnMainThread(() =>
            {
                if (sender is CheckBox chk)
                {
                    if (chk.Parent is StackLayout s)
                    {
                        foreach (View v in s.Children)
                        {
                            if (v is Label l)
                            {
                                // The title is toggled rather than read from IsChecked, so the set
                                // matches the box as long as each change raises one event.
                                if (ignoredExpansions.Contains(l.Text))
                                {
                                    ignoredExpansions.Remove(l.Text);
                                }
                                else
                                {
                                    ignoredExpansions.Add(l.Text);
                                }

                                // Each row holds one label, so this reload runs once per checkbox
                                // change.
                                LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                            }
                        }
                    }
                }
            });
        }

        #endregion
    }
}
