/*
 * Counts how often each tag occurs across a game's plays and draws the counts as a pie or a bar
 * chart, with a checkbox row per tag that lets the user leave tags out. LoadStats stores the
 * filters, counts the plays on a background task into Stats and WinStats, rebuilds the checkbox
 * list, and then calls CreateChart. The WinOnly and ShowNone setters and the checkbox handler all
 * rerun LoadStats with the stored filters. ShowWins only redraws from the counts already held. A
 * semaphore lets only one load run at a time, because these reruns are fired without being
 * awaited.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PelveRa.Controls.Charts
{
    public partial class TagStats : ContentView, IStatsView
    {
        /// <summary>
        /// Number of plays that added at least one count, whether a tag or "(none)". It is the
        /// denominator in the bar labels and is compared with Stats.Sum to choose the pie.
        /// </summary>
        int playCount = 0;
        /// <summary>
        /// Lets one LoadStats run at a time, since reloads are started fire-and-forget from setters
        /// and checkbox events.
        /// </summary>
        readonly SemaphoreSlim loadLock = new SemaphoreSlim(1, 1);

        Game game;
        public Game Game
        {
            get { return game; }
            set
            {
                if (game != value)
                {
                    game = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stats counts plays per tag name. WinStats counts only cooperative plays with a
        /// victorious player score. Every label in WinStats is also added to Stats in the same
        /// step.
        /// </summary>
        StatDictionary Stats;
        StatDictionary WinStats;

        bool show;
        public bool Show
        {
            get { return show; }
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
        /// Redraws from the current counts without reloading and without raising a property change.
        /// </summary>
        bool showWins;
        public bool ShowWins
        {
            get { return showWins; }
            set
            {
                if (showWins != value)
                {
                    showWins = value;
                    CreateChart();
                }
            }
        }

        /// <summary>
        /// Changing this reruns LoadStats with the last stored game, sheets and filters.
        /// </summary>
        bool winOnly;
        public bool WinOnly
        {
            get { return winOnly; }
            set
            {
                if (winOnly != value)
                {
                    winOnly = value;
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                }
            }
        }

        bool showNone = true;
        public bool ShowNone
        {
            get { return showNone; }
            set
            {
                if (showNone != value)
                {
                    showNone = value;
                    LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                }
            }
        }

        bool showWinsToggle;
        public bool ShowWinsToggle
        {
            get { return showWinsToggle; }
            set
            {
                if (showWinsToggle != value)
                {
                    showWinsToggle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Sheets and filters from the last accepted LoadStats call, kept so the setters and the
        /// checkbox handler can reload with the same arguments.
        /// </summary>
        public List<ScoreSheet> ScoreSheets { get; set; }
        List<int> filterTags = new List<int>();
        List<int> filterExpansions = new List<int>();
        List<int> filterPlayerCounts = new List<int>();
        List<int> filterPlays = new List<int>();
        /// <summary>
        /// Names of unchecked tags. They are keyed by name, so different tags with the same name
        /// are toggled together.
        /// </summary>
        HashSet<string> ignoredTags = new HashSet<string>();

        public TagStats()
        {
            InitializeComponent();
            BindingContext = this;
        }

        public async Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // Null or empty sheets return before anything is stored, so earlier filters and counts
            // stay as they were.
            if (usedScoresheets.IsNullOrEmpty())
                return;

            Game = game;
            if (!Game.HasTags)
            {
                Show = false;
                return;
            }

            // These assignments happen before the lock is taken, so the next run uses the latest
            // arguments.
            ScoreSheets = usedScoresheets;
            this.filterTags = filterTags;
            this.filterExpansions = filterExpansions;
            this.filterPlayerCounts = filterPlayerCounts;
            this.filterPlays = filterPlays;

            await loadLock.WaitAsync();
            loader.IsRunning = true;
            playCount = 0;
            try
            {
                // Handlers are removed from the old checkboxes before the list is cleared, so the
                // discarded boxes no longer trigger reloads.
                foreach (var row in pnlTagList.Children)
                {
                    var r = row as StackLayout;
                    if (r != null)
                    {
                        foreach (var item in r.Children)
                        {
                            var i = item as CheckBox;
                            if (i != null)
                                i.CheckedChanged -= FilterCheck_CheckedChanged;
                        }
                    }
                }
                pnlTagList.Children.Clear();
                var addedTags = new HashSet<string>();

                bool hasTags = false;
                bool coopPlay = false;
                // A snapshot is taken so the background loop reads a fixed set, even if a checkbox
                // edits ignoredTags on the main thread meanwhile.
                var ignored = new HashSet<string>(ignoredTags);

                await Task.Run(() =>
                {
                    var ptags = App.Database.GetPlayTags();

                    Stats = new StatDictionary();
                    WinStats = new StatDictionary();

                    // The win-only filter applies only if at least one used sheet has
                    // ShowWinStats.
                    bool onlyWins = WinOnly && this.ScoreSheets.Any(ss => ss.ShowWinStats);

                    foreach (Play play in Game.Plays)
                    {
                        if (filterPlays != null && filterPlays.Count > 0 && !filterPlays.Contains(play.ID))
                            continue;

                        var score = this.ScoreSheets.FirstOrDefault(s => s.ID == play.ScoreSheetID);

                        // A cooperative play needs CoopVictory. A play with player scores needs at
                        // least one Victory. A non-cooperative play without player scores still
                        // passes.
                        if (onlyWins && score != null)
                        {
                            if (score.IsCoop && !play.CoopVictory)
                                continue;

                            if (!play.PlayerScores.IsNullOrEmpty())
                            {
                                if (!play.PlayerScores.Any(ps => ps.Victory))
                                    continue;
                            }
                        }

						// Tags missing from the play are loaded from the database rows with the
						// same play ID and stored on the play itself. The checkbox loop below then
						// sees them.
						if (play.Tags.IsNullOrEmpty())
						{
							var pt = ptags.Where(pt => pt.PlayID == play.ID);
							if (!pt.IsNullOrEmpty())
                            {
                                play.Tags = new List<Tag>();
                                foreach (var ppt in pt)
                                {
                                    ppt.LoadData();
                                    play.Tags.Add(ppt.Tag);
                                }
                            }
						}

                        // For example, a play tagged A and B, with B unchecked, adds 1 to A and 1
                        // to playCount. With both unchecked it adds nothing.
                        bool added = false;
                        if (!play.Tags.IsNullOrEmpty())
                        {
                            if (!filterTags.IsNullOrEmpty())
                            {
                                if (!play.Tags.Any(t => filterTags.Any(ft => ft == t.ID)))
                                    continue;
                            }

                            hasTags = true;
                            foreach (Tag tag in play.Tags)
                            {
                                if (!ignored.Contains(tag.Name))
                                {
                                    added = true;
                                    Stats.Add(tag.Name, 1m);

                                    // Win counts are kept only for cooperative sheets, and they
                                    // are judged by a victorious player score, not by CoopVictory.
                                    if (score?.IsCoop == true)
                                    {
                                        coopPlay = true;
                                        if (!play.PlayerScores.IsNullOrEmpty())
                                        {
                                            if (play.PlayerScores.Any(ps => ps.Victory))
                                                WinStats.Add(tag.Name, 1m);
                                        }
                                    }
                                }
                            }
                            if (added)
                                playCount++;
                        }
                        else if (ShowNone && filterTags.IsNullOrEmpty())
                        {
                            // Untagged plays are counted under "(none)" only when ShowNone is on
                            // and no tag filter is set.
                            Stats.Add("(none)", 1m);
                            playCount++;
                            if (score?.IsCoop == true)
                            {
                                coopPlay = true;
                                if (!play.PlayerScores.IsNullOrEmpty())
                                {
                                    if (play.PlayerScores.Any(ps => ps.Victory))
                                        WinStats.Add("(none)", 1m);
                                }
                            }
                        }
                    }
                });

                // The toggle is only ever switched on here; a later load never hides it again.
                if (coopPlay)
                    ShowWinsToggle = true;

                // A return inside the try still runs the finally block, so the spinner stops and
                // the lock is released.
                if (!hasTags)
                {
                    Show = false;
                    return;
                }

                int titleSize = 11;
                if (App.IsASmallDevice)
                    titleSize = 9;
                // The checkbox list covers every tagged play that matches the tag filter, ignoring
                // the play and win filters. Unchecked tags stay listed so they can be turned back
                // on.
                foreach (Play play in Game.Plays)
                {
                    if (play.Tags.IsNullOrEmpty())
                        continue;

                    if (!filterTags.IsNullOrEmpty())
                    {
                        if (!play.Tags.Any(t => filterTags.Any(ft => ft == t.ID)))
                            continue;
                    }

                    foreach (Tag tag in play.Tags)
                    {
                        if (!addedTags.Contains(tag.Name))
                        {
                            addedTags.Add(tag.Name);
                            var label = new Label
                            {
                                Text = tag.Name,
                                FontSize = titleSize,
                                VerticalTextAlignment = TextAlignment.Center,
                                Margin = new Thickness(0, -2, 0, -7) //W, N, E, S
                            };
                            // Negative margins and spacing pack the rows tightly.
                            var filterCheck = new TaggedCheckBox
                            {
                                IsChecked = !ignoredTags.Contains(label.Text),
                                Margin = new Thickness(0, -2, 0, -7) //W, N, E, S
                            };
                            filterCheck.Tag = tag;
                            filterCheck.CheckedChanged += FilterCheck_CheckedChanged;

                            StackLayout line = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Children = { filterCheck, label },
                                Padding = 0,
                                Margin = 0,
                                Spacing = -5
                            };

                            pnlTagList.Children.Add(line);
                        }
                    }
                }

                CreateChart();
            }
            catch (Exception ex)
            {
                // Any failure is logged and the view is hidden. The finally block still releases
                // the lock.
                Log.WriteError(ex, true);
                Show = false;
                return;
            }
            finally
            {
                loader.IsRunning = false;
                loadLock.Release();
            }
        }

        void CreateChart()
        {
            // The pie is used only when wins are off and Stats.Sum equals playCount. If Sum totals
            // the added counts, this means each counted play gave exactly one entry. For example,
            // three single-tag plays give 3 = 3 and a pie; one play tagged twice gives 4 ≠ 3 and a
            // bar chart.
            if (!ShowWins && Stats.Sum == playCount)
            {
                var s = App.RootPage.PieSeries(Stats.PieSlices);
                // Slices read as percent and then count, for example "40% (2)".
                s.InsideLabelFormat = "{2:0}% ({0})";
                legend.Refresh(s, 12, false);

                chartPie.Model = App.RootPage.PieModel("", 11);
                chartPie.Model.Series.Add(s);
                Show = true;
                pnlPie.IsVisible = true;
                chartBar.IsVisible = false;
                return;
            }

            // Each bar row gets 25 units, so the chart height grows with the number of labels.
            double chartHeight = 25;
            var chart = App.RootPage.BarModel("", 11);
            chartBar.Model = chart;
            var y = App.RootPage.BarYAxis;
            chart.Axes.Add(y);
            chart.Axes.Add(App.RootPage.BarXAxis);

            var yAxisLabels = new List<string>();
            var series = new BarSeriesLabel("Count");
            int c = 0;
            if (ShowWins)
            {
                // Bars are added in ascending count, from index 0 upward.
                foreach (var stat in WinStats.Values.OrderBy(s => s.Value))
                {
                    var l = stat.Label;
                    // Labels longer than the limit are cut to their first 17 characters plus
                    // "...".
                    if (l.Length > App.MAX_AXIS_LABEL_LENGTH)
                        l = l.Substring(0, 17) + "...";
                    yAxisLabels.Add(l);
                    // The label shows the tag's total play count, for example 2 wins of 5 tagged
                    // plays shows "/5". First always finds a match because every WinStats label
                    // was also added to Stats.
                    series.Items.Add(new BarItemLabel($"/{Stats.Values.First(t => t.Label == stat.Label).Value}", (double)stat.Value, c));
                    c++;
                }
            }
            else
            {
                foreach (var stat in Stats.Values.OrderBy(s => s.Value))
                {
                    var l = stat.Label;
                    if (l.Length > App.MAX_AXIS_LABEL_LENGTH)
                        l = l.Substring(0, 17) + "...";
                    yAxisLabels.Add(l);
                    // Each bar is labelled against all counted plays, for example "/7".
                    series.Items.Add(new BarItemLabel($"/{playCount}", (double)stat.Value, c));
                    c++;
                }
            }
            chart.Series.Add(series);
            y.ItemsSource = yAxisLabels;
            chartBar.HeightRequest = chartHeight * yAxisLabels.Count;
            chart.InvalidatePlot(true);
            Show = true;
            pnlPie.IsVisible = false;
            chartBar.IsVisible = true;
        }

        private void FilterCheck_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // The work is queued on the main thread, so ignoredTags is edited there before the
            // reload starts.
            this.Dispatcher.BeginInvokeOnMainThread(() =>
            {
                if (sender is TaggedCheckBox cb)
                {
                    if (cb.Tag is Tag tag)
                    {
                        // Flips the tag name in or out of the ignored set, then reloads with the
                        // stored filters.
                        if (ignoredTags.Contains(tag.Name))
                            ignoredTags.Remove(tag.Name);
                        else
                            ignoredTags.Add(tag.Name);

                        LoadStats(Game, ScoreSheets, filterTags, filterExpansions, filterPlayerCounts, filterPlays).SafeFireAndForget();
                    }
                }
            });
        }
    }
}
