/*
 * Shows statistics for one game across three tabs: overview charts (tab 0), stat charts (tab 1)
 * and player and role tables (tab 2). On the first OnAppearing, InitialiseAsync loads the game,
 * its score sheets and the filter choices from App.Database, SetDates picks a date option, and
 * then only the visible tab is built. The tab1Loaded, tab2Loaded and tab3Loaded flags record which
 * tabs match the current filters. A change of filter or date clears all three, reloads
 * Game.LoadStats and rebuilds only the visible tab, and OnCurrentPageChanged rebuilds the others
 * when the user switches to them. Every stats reload first cancels the shared
 * CancellationTokenSource and replaces it, so an earlier load still running is signalled to stop.
 */
using PelveRa.Controls.Charts;
using PelveRa.Data;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GameStatsPage : TabbedPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Read-only pass-through to App.IsPremium. The page raises no change notification for it,
        /// so bindings see the value current when they are evaluated.
        /// </summary>
        public bool IsPremium
        {
            get { return App.IsPremium; }
        }

        /// <summary>
        /// Id used by InitialiseAsync to fetch the game while Game is still null. Only the int
        /// constructor sets it, so the parameterless constructor leaves it at 0.
        /// </summary>
        private int gameId;
        private Game game;
        /// <summary>
        /// Score sheets used by this game, loaded once in InitialiseAsync. They are passed to
        /// LoadStats, the chart controls and the player tables, and GetData calls Any on them, so
        /// they must be loaded before the stats tab or the players tab is built.
        /// </summary>
        private List<ScoreSheet> scoreSheets;
        /// <summary>
        /// Starts true so the first OnAppearing does the full load. The "RefreshPlays" message sets
        /// it again, and InitialiseAsync and SetDates clear it.
        /// </summary>
        private bool needsUpdating = true;
        /// <summary>
        /// True while the play buttons are slid aside. listView_Scrolled checks it so each
        /// slide-out or slide-back animation runs once per change of direction, not on every scroll
        /// event.
        /// </summary>
        private bool lastDirectionWasUp = false;
        private bool showWinStats = true;
        /// <summary>
        /// True means the tab's content matches the current filters. Tab 0 starts as loaded because
        /// OnAppearing builds it through InitialiseAsync.
        /// </summary>
        private bool tab1Loaded = true;
        /// <summary>
        /// ScrollY from the previous scroll event, used to work out the scroll direction and
        /// distance.
        /// </summary>
        private double prevY = 0;
        private bool daysBetweenSliderInit = false;
        /// <summary>
        /// The three filter lists stay null until the matching filter screen has been opened.
        /// OnAppearing then rebuilds each one from the selected FilterItems, parsing each item's
        /// Name as an int.
        /// </summary>
        private List<int> FilterTags;
        private List<int> FilterExpansions;
        private List<int> FilterPlayerCounts;
        private bool winOnly = false;
        /// <summary>
        /// Last positive size given to OnSizeAllocated, so the width-dependent charts are rebuilt
        /// only when the size really changes.
        /// </summary>
        private double height, width;
        /// <summary>
        /// Re-entry guard for CreateStatCharts. A call made while another is still awaiting returns
        /// at once and loads nothing.
        /// </summary>
        private bool running = false;
        private bool tab2Loaded = false;
        private bool tab3Loaded = false;
        /// <summary>
        /// Its token is handed to Game.LoadStats. Each reload cancels the current source and makes
        /// a new one, so only the newest load holds a live token.
        /// </summary>
        private CancellationTokenSource cancellationToken = new CancellationTokenSource();

        /// <summary>
        /// A change is pushed to every IStatsView child of pnlCharts. Setting the same value again
        /// does nothing and notifies nobody.
        /// </summary>
        public bool WinOnly
        {
            set
            {
                if (winOnly != value)
                {
                    winOnly = value;
                    OnPropertyChanged(nameof(WinOnly));

                    foreach (View view in pnlCharts.Children)
                    {
                        if (view is IStatsView stats)
                        {
                            stats.WinOnly = winOnly;
                        }
                    }
                }
            }
            get { return winOnly; }
        }

        public bool ShowWinStats
        {
            get { return showWinStats; }
            set
            {
                if (showWinStats != value)
                {
                    showWinStats = value;
                    OnPropertyChanged(nameof(ShowWinStats));
                }
            }
        }

        /// <summary>
        /// Toggles Selected on a Tag, Game or PlayerCountSelect parameter. Any other parameter type
        /// is ignored.
        /// </summary>
        public ICommand ChangeStateCommand { get; set; }

        /// <summary>
        /// Null means "no play restriction" and applies only when the date option is "All" and no
        /// player is selected. Otherwise the play ids held by Game are returned. The result is
        /// passed to the chart controls and the database queries in GetData.
        /// </summary>
        private List<int> PlayFilter
        {
            get
            {
                if (Game.SelectedDateOption == "All" && (Game.PlayerFilter == null || Game.PlayerFilter.SelectedPlayers.IsNullOrEmpty()))
                {
                    return null;
                }
                return Game.PlayIDs;
            }
        }

        /// <summary>
        /// The "RefreshPlays" subscription only marks the page stale. The actual reload waits for
        /// the next OnAppearing.
        /// </summary>
        public GameStatsPage()
        {
            InitializeComponent();

            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", (sender) =>
            {
                needsUpdating = true;
            });

            ChangeStateCommand = new Command((t) =>
            {
                if (t is Tag tag)
                {
                    tag.Selected = !tag.Selected;
                }
                else if (t is Game g)
                {
                    g.Selected = !g.Selected;
                }
                else if (t is PlayerCountSelect count)
                {
                    count.Selected = !count.Selected;
                }
            });
        }

        /// <summary>
        /// Chains to the parameterless constructor for the subscription and the command. Game stays
        /// null, so InitialiseAsync later loads it by this id.
        /// </summary>
        public GameStatsPage(int gameID) : this()
        {
            gameId = gameID;
        }

        /// <summary>
        /// Notifies only when a different reference is assigned.
        /// </summary>
        public Game Game
        {
            set
            {
                if (game != value)
                {
                    game = value;
                    OnPropertyChanged(nameof(Game));
                }
            }
            get
            {
                return game;
            }
        }

        /// <summary>
        /// Passes Game.FullPlayIDs, not the filtered PlayIDs that PlayFilter uses. Navigation
        /// errors are logged and not shown.
        /// </summary>
        private async void btnViewAllPlays_Clicked(object sender, EventArgs e)
        {
            try
            {
                PlayListPage page = new PlayListPage(Game, Game.FullPlayIDs);
                await Navigation.PushAsync(page, false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Hides the section through Game.ShowCoopWinStats instead of a panel's IsVisible. The
        /// legend is refreshed from the same series object that is added to the model.
        /// </summary>
        private void CreateCoopWinChart()
        {
            if (Game.CoopWinStats.IsNullOrEmpty())
            {
                Game.ShowCoopWinStats = false;
                return;
            }
            var series = App.RootPage.PieSeries(Game.CoopWinStats.PieSlices);
            legendCoopWins.Refresh(series, 9);

            chartCoopWins.Model = App.RootPage.PieModel("Co-op Wins", 11);
            chartCoopWins.Model.Series.Add(series);

            Game.ShowCoopWinStats = true;
        }

        /// <summary>
        /// Builds a column chart with one LinearBarSeries per entry in LastMonthPlaysData. The date
        /// axis runs from DateFrom to one day before DateTo, stepped by ChartStepSize.
        /// </summary>
        private void CreateLastMonthPlaysChart()
        {
            if (Game.LastMonthPlaysData.IsNullOrEmpty())
            {
                pnlLastMonth.IsVisible = false;
                chartLastMonthLoader.IsRunning = false;
                return;
            }

            double maxY = 0;
            chartLastMonth.Model = App.RootPage.BarModel("Plays Over Time", 11);

            var dateAxis = App.RootPage.ColumnDateAxis(Game.DateFrom, Game.DateTo.AddDays(-1), Game.ChartStepSize);
            chartLastMonth.Model.Axes.Add(dateAxis);

            foreach (var data in Game.LastMonthPlaysData)
            {
                var lineSeries = new LinearBarSeries() { BarWidth = 10 };

                lineSeries.Points.AddRange(data);

                chartLastMonth.Model.Series.Add(lineSeries);

                // The tallest bar across all series sets the Y axis, which is added after the loop
                // once that value is known. For example, a highest count of 4 gives an axis top of
                // 5, leaving room above the bar.
                double max = data.Max(v => v.Y);
                maxY = Math.Max(maxY, max);
            }

            var linYAxis = App.RootPage.ColumnYAxis(maxY + 1, 0);

            chartLastMonth.Model.PlotAreaBorderThickness = new OxyThickness(0);
            chartLastMonth.Model.Axes.Add(linYAxis);

            // InvalidatePlot(true) makes the view redraw with the axes and series added after the
            // model was assigned.
            chartLastMonth.Model.InvalidatePlot(true);

            chartLastMonthLoader.IsRunning = false;
            pnlLastMonth.IsVisible = true;
        }

        private async void chartLastMonth_Tapped(object sender, EventArgs e)
        {
            // The large view receives the unshifted DateTo, while the small chart's axis ends one
            // day earlier.
            LargeChart page = new LargeChart(Game.LastMonthPlaysData, Game.DateFrom, Game.DateTo, Game.ChartStepSize);
            await Navigation.PushAsync(page, false);
        }

        /// <summary>
        /// Public, and also called from OnSizeAllocated when the size changes. The loader is
        /// stopped in both branches.
        /// </summary>
        public void CreateDaysBetweenChart()
        {
            if (!Game.DaysBetweenPlays.IsNullOrEmpty())
            {
                double screenWidth = DeviceDisplay.MainDisplayInfo.Width;
                double screenDensity = DeviceDisplay.MainDisplayInfo.Density;

                // Converts the display's pixel width to device-independent units. For example,
                // 1080 pixels at density 3 gives 360. It uses the whole display width, not the
                // page's allocated width.
                double width = screenWidth / screenDensity;

                chartDaysBetween.CreateDaysBetweenChart(Game.DaysBetweenPlays, null, width);
                pnlDaysBetween.IsVisible = true;
            }
            else
            {
                pnlDaysBetween.IsVisible = false;
            }
            chartDaysBetweenLoader.IsRunning = false;
        }

        private async void chartDaysBetween_Tapped(object sender, EventArgs e)
        {
            // Opens the histogram with the same data and the same null second argument as the
            // small chart.
            LargeHistogram page = new LargeHistogram(Game.DaysBetweenPlays, null);
            await Navigation.PushAsync(page, false);
        }

        /// <summary>
        /// Xamarin.Forms can report non-positive sizes before layout, so those are ignored. A real
        /// change of size, such as a rotation, rebuilds the two width-dependent charts. The null
        /// checks cover size allocation that happens before InitialiseAsync has set Game.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width > 0 && height > 0)
            {
                if (width != this.width || height != this.height)
                {
                    this.width = width;
                    this.height = height;

                    if (Game?.PlayersData != null)
                    {
                        CreatePlayersChart();
                    }
                    if (Game?.DaysBetweenPlays != null)
                    {
                        CreateDaysBetweenChart();
                    }
                }
            }
        }

        /// <summary>
        /// Hides the panel and stops the loader when there is no player data. Otherwise it builds
        /// the model from the density-adjusted display width.
        /// </summary>
        private void CreatePlayersChart()
        {
            if (Game.PlayersData.IsNullOrEmpty())
            {
                pnlPlayersChart.IsVisible = false;
                chartPlayersLoader.IsRunning = false;
                return;
            }

            double screenWidth = DeviceDisplay.MainDisplayInfo.Width;
            double screenDensity = DeviceDisplay.MainDisplayInfo.Density;

            double width = screenWidth / screenDensity;

            chartPlayers.Model = Game.PlayersData.GetPlotModel("Players", width, 50);
            // The width request is based on the same density-adjusted width passed to
            // GetPlotModel.
            chartPlayers.WidthRequest = width - 100;
            pnlPlayersChart.IsVisible = true;
            chartPlayersLoader.IsRunning = false;
        }

        private async void chartPlayers_Tapped(object sender, EventArgs e)
        {
            // Requires that a model has already been built, because the large view takes its title
            // from chartPlayers.Model.
            if (Game?.PlayersData != null && chartPlayers?.Model != null)
            {
                LargeChart page = new LargeChart(Game.PlayersData, chartPlayers.Model.Title);
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// The model is created before the data check, so a hidden panel still holds an empty pie
        /// model.
        /// </summary>
        private void CreateDaysOfWeekPieChart()
        {
            chartDaysOfWeek.Model = App.RootPage.PieModel("Days of Week", 11);

            if (!Game.DaysOfWeekChartData.IsNullOrEmpty() && !Game.DaysOfWeekChartData.PieSlices.IsNullOrEmpty())
            {
                // Slices are ordered by the enDayOfWeek value that each label parses to, not by
                // label text or slice size. Enum.Parse throws when a label is not a name in that
                // enum.
                List<PieSlice> orderedSlices = Game.DaysOfWeekChartData.PieSlices.OrderBy(slice =>
                {
                    return (int)Enum.Parse(typeof(enDayOfWeek), slice.Label);
                }).ToList();

                var pie = App.RootPage.PieSeries(orderedSlices);

                chartDaysOfWeek.Model.Series.Add(pie);
                legendDaysOfWeek.Refresh(pie, 9);

                pnlDaysOfWeek.IsVisible = true;
            }
            else
            {
                pnlDaysOfWeek.IsVisible = false;
            }
            chartDaysOfWeekLoader.IsRunning = false;
        }

        private async void chartDaysOfWeek_Tapped(object sender, EventArgs e)
        {
            if (!Game.DaysOfWeekChartData.IsNullOrEmpty() && !Game.DaysOfWeekChartData.PieSlices.IsNullOrEmpty())
            {
                // Builds a new ordered series for the large view instead of reusing the series
                // that is already in the small chart's model.
                List<PieSlice> orderedSlices = Game.DaysOfWeekChartData.PieSlices.OrderBy(slice =>
                {
                    return (int)Enum.Parse(typeof(enDayOfWeek), slice.Label);
                }).ToList();

                var pie = App.RootPage.PieSeries(orderedSlices);

                LargeChart page = new LargeChart("Days of Week", pie);
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// Slices keep the order of LocationPieChartData.PieSlices, and no reordering is done here.
        /// </summary>
        private void CreateLocationsPieChart()
        {
            chartLocations.Model = App.RootPage.PieModel("Locations", 11);

            if (!Game.LocationPieChartData.IsNullOrEmpty() && !Game.LocationPieChartData.PieSlices.IsNullOrEmpty())
            {
                var pie = App.RootPage.PieSeries(Game.LocationPieChartData.PieSlices);

                chartLocations.Model.Series.Add(pie);
                legendLocations.Refresh(pie, 9);

                pnlLocations.IsVisible = true;
            }
            else
            {
                pnlLocations.IsVisible = false;
            }
            chartLocationsLoader.IsRunning = false;
        }

        private async void chartLocations_Tapped(object sender, EventArgs e)
        {
            if (!Game.LocationPieChartData.IsNullOrEmpty() && !Game.LocationPieChartData.PieSlices.IsNullOrEmpty())
            {
                // MaxSliceCount is set on the shared LocationPieChartData before the slices are
                // read. The value stays on that object after this page is left.
                Game.LocationPieChartData.MaxSliceCount = 16;
                var pie = App.RootPage.PieSeries(Game.LocationPieChartData.PieSlices);

                LargeChart page = new LargeChart("Locations", pie);
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// Orders slices numerically by the text before the first 'p' in the label. For example,
        /// "10 players" gives "10 ", which int.Parse reads as 10 because trailing spaces are
        /// allowed, so it sorts after 2 instead of before it as text would. A label with no 'p'
        /// makes Substring throw.
        /// </summary>
        private void CreatePlayerCountPieChart()
        {
            if (Game.PlayerCountPieChartData.PieSlices.Count == 0)
            {
                pnlPlayerCount.IsVisible = false;
                return;
            }

            if (!Game.PlayerCountPieChartData.IsNullOrEmpty() && !Game.PlayerCountPieChartData.PieSlices.IsNullOrEmpty())
            {
                List<PieSlice> orderedSlices = Game.PlayerCountPieChartData.PieSlices.OrderBy(s =>
                {
                    return int.Parse(s.Label.Substring(0, s.Label.IndexOf('p')));
                }).ToList();

                var pie = App.RootPage.PieSeries(orderedSlices);

                legendPlayerCount.Refresh(pie, 9);

                chartPlayerCount.Model = App.RootPage.PieModel("Player Counts", 11);
                chartPlayerCount.Model.Series.Add(pie);
                
                pnlPlayerCount.IsVisible = true;
            }
            else
            {
                pnlPlayerCount.IsVisible = false;
            }
        }

        private async void chartPlayerCount_Tapped(object sender, EventArgs e)
        {
            if (!Game.PlayerCountPieChartData.IsNullOrEmpty() && !Game.PlayerCountPieChartData.PieSlices.IsNullOrEmpty())
            {
                // Same numeric ordering as CreatePlayerCountPieChart, rebuilt as a new series for
                // the large view.
                List<PieSlice> orderedSlices = Game.PlayerCountPieChartData.PieSlices.OrderBy(s =>
                {
                    return int.Parse(s.Label.Substring(0, s.Label.IndexOf('p')));
                }).ToList();

                var pie = App.RootPage.PieSeries(orderedSlices);

                LargeChart page = new LargeChart("Player Counts", pie);
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// Shows the sync spinner and, when a login cookie with a name has been saved, refreshes
        /// the collection data for this one game. The game is saved only if the update marked it
        /// dirty.
        /// </summary>
        private async void GetCollectionStatusClicked(object sender, EventArgs e)
        {
            try
            {
                syncLoader.IsRunning = syncLoader.IsVisible = true;
                Game.IsSyncing = true;
                Game.OnPropertyChanged(nameof(Game.SyncImage));

                BGGCookie cookie = BGG.BGGLogin;
                cookie.Load();

                if (!string.IsNullOrEmpty(cookie.Name))
                {
                    await BGG.UpdateCollection(cookie.Name, null, new List<Game>() { Game }, false, false);
                    if (Game.IsDirty)
                    {
                        await Game.SaveInTransaction();
                    }
                }

                // The spinner is reset whether or not a cookie name was found. SyncImage and
                // StatusImage are re-raised, and the player range label is rewritten because the
                // update can change MinPlayers and MaxPlayers.
                syncLoader.IsRunning = syncLoader.IsVisible = false;
                Game.IsSyncing = false;
                Game.OnPropertyChanged(nameof(Game.SyncImage));
                Game.OnPropertyChanged(nameof(Game.StatusImage));

                lblPlayers.Text = $"{Game.MinPlayers}-{Game.MaxPlayers} players";
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        private async void HelpStatus_Clicked(object sender, EventArgs e)
        {
            await Navigation.ShowPopupAsync(new Popups.GameStatus());
        }

        /// <summary>
        /// A rise in ScrollY of more than 10 slides both play buttons 55 units right and hides
        /// their text. A drop of more than 20 slides them back and fades the text in. Each
        /// animation is awaited in turn.
        /// </summary>
        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (!lastDirectionWasUp)
                {
                    playButton.Source = "play.png";
                    playButton2.Source = "play.png";

                    await playButton.TranslateTo(55, 0, 250, Easing.Linear);
                    await playButtonText.FadeTo(0, 10, Easing.Linear);

                    await playButton2.TranslateTo(55, 0, 250, Easing.Linear);
                    await playButtonText2.FadeTo(0, 10, Easing.Linear);
                }
                lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - prevY) > 20)
            {
                if (lastDirectionWasUp)
                {
                    await playButton.TranslateTo(0, 0, 250, Easing.Linear);
                    await playButton2.TranslateTo(0, 0, 250, Easing.Linear);

                    playButton.Source = "playBlank.png";
                    playButton2.Source = "playBlank.png";

                    await playButtonText.FadeTo(1, 500, Easing.Linear);
                    await playButtonText2.FadeTo(1, 500, Easing.Linear);
                }
                lastDirectionWasUp = false;
            }
            // prevY is updated on every event, including ones under the threshold. Scrolling in
            // steps of 8 (0 to 8 to 16) therefore never triggers the slide-out, because each step
            // is compared only with the step before.
            prevY = e.ScrollY;
        }

        /// <summary>
        /// When a play is already active, a popup lets the user start fresh or go to that play. Any
        /// other result, such as dismissing the popup, leaves everything as it was.
        /// </summary>
        private async void NewPlayClicked(object sender, EventArgs e)
        {
            try
            {
                if (Game == null)
                {
                    return;
                }

                if (App.ActivePlay != null)
                {
                    object obj = await Navigation.ShowPopupAsync(new Popups.ActivePlay(false));
                    if (obj is Popups.ActivePlay.enActivePlayResult result)
                    {
                        switch (result)
                        {
                            case Popups.ActivePlay.enActivePlayResult.New:
                                {
                                    // The active play is deleted from the database and cleared
                                    // before the new PlayPage is created.
                                    App.Database.DeleteItem(App.ActivePlay);
                                    App.ActivePlay = null;
                                    PlayPage page = new PlayPage(Game);
                                    // InitialiseAsync(true) runs before navigation so the play
                                    // page is ready when shown.
                                    await page.InitialiseAsync(true);

                                    App.RootPage.NavigateToPlayPage(page);
                                    break;
                                }
                            case Popups.ActivePlay.enActivePlayResult.GoTo:
                                {
                                    App.MenuPage.ActivePlayClicked(false, true);
                                    return;
                                }
                        }
                    }
                }
                else
                {
                    PlayPage page = new PlayPage(Game);
                    await page.InitialiseAsync(true);

                    App.RootPage.NavigateToPlayPage(page);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        private async void OnEditClicked(object sender, EventArgs e)
        {
            try
            {
                if (Game == null)
                {
                    return;
                }

                // The edit page is initialised before it is pushed.
                GamePage page = new GamePage(Game);
                await page.InitialiseAsync();
                await Navigation.PushAsync(page, false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Sends this game's collection status to BGG. The spinner and the game's IsSyncing flag
        /// are set around the awaited call, and SyncImage and StatusImage are re-raised after it.
        /// </summary>
        private async void SyncClicked(object sender, EventArgs e)
        {
            if (Game == null)
            {
                return;
            }

            syncLoader.IsRunning = syncLoader.IsVisible = true;
            Game.IsSyncing = true;
            Game.OnPropertyChanged(nameof(Game.SyncImage));

            await BGG.SetCollectionStatus(Game);

            syncLoader.IsRunning = syncLoader.IsVisible = false;
            Game.IsSyncing = false;
            Game.OnPropertyChanged(nameof(Game.SyncImage));
            Game.OnPropertyChanged(nameof(Game.StatusImage));
        }

        /// <summary>
        /// On resume from background, App.IsResuming is consumed and the method returns before
        /// base.OnAppearing and any reload. Otherwise the method also runs when the user returns
        /// from the filter screens this page pushes, which is how their selections are read back.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            if (needsUpdating)
            {
                // Full reload: InitialiseAsync, then SetDates. Only tab 0 is then marked loaded,
                // and OnCurrentPageChanged builds whichever tab is visible if it is not tab 0.
                await InitialiseAsync();
                await SetDates();

                tab1Loaded = true;
                tab2Loaded = false;
                tab3Loaded = false;

                OnCurrentPageChanged();
            }

            // All three copies of each filter label are reset to "..." and rewritten below from
            // the current selections, so a cleared filter goes back to "...".
            txtTagFilter.Text = "...";
            txtTagFilter1.Text = "...";
            txtTagFilter2.Text = "...";
            txtExpansionFilter.Text = "...";
            txtExpansionFilter1.Text = "...";
            txtExpansionFilter2.Text = "...";
            txtPlayerCountFilter.Text = "...";
            txtPlayerCountFilter1.Text = "...";
            txtPlayerCountFilter2.Text = "...";
            txtPlayerFilter.Text = "...";
            txtPlayerFilter1.Text = "...";
            txtPlayerFilter2.Text = "...";

            bool needsUpdate = false;

            // The count text is pluralised, for example 1 gives "1 player" and 3 gives "3
            // players". A changed player filter is saved and triggers a stats reload.
            if (Game?.PlayerFilter != null)
            {
                int count = Game.PlayerFilter.SelectedPlayers.Count;
                if (count > 0)
                {
                    string text = count + " player";
                    if (count > 1)
                    {
                        text += "s";
                    }

                    txtPlayerFilter.Text = text;
                    txtPlayerFilter1.Text = text;
                    txtPlayerFilter2.Text = text;
                }

                if (Game.PlayerFilter.HasChanged())
                {
                    Game.PlayerFilter.Save();
                    needsUpdate = true;
                }
            }

            // Tag ids come from FilterItem names set in InitialiseAsync. The "(none)" item's name
            // is "0", so selecting it adds 0 to FilterTags.
            if (tagFilterScreen != null)
            {
                FilterTags = new List<int>();

                if (TagFilters != null)
                {
                    foreach (FilterItem item in TagFilters)
                    {
                        if (item.IsSelected)
                        {
                            FilterTags.Add(int.Parse(item.Name));
                        }
                    }
                }

                int count = FilterTags.Count;
                if (count > 0)
                {
                    string text = count + " tag";
                    if (count > 1)
                    {
                        text += "s";
                    }

                    txtTagFilter.Text = text;
                    txtTagFilter1.Text = text;
                    txtTagFilter2.Text = text;
                }

                if (tagFilterScreen.IsChanged())
                {
                    needsUpdate = true;
                }
            }

            // Player count names are the counts as text, taken from PlayerCountFilter_Clicked.
            if (playerCountFilterScreen != null)
            {
                FilterPlayerCounts = new List<int>();

                if (PlayerCountFilters != null)
                {
                    foreach (FilterItem item in PlayerCountFilters)
                    {
                        if (item.IsSelected)
                        {
                            FilterPlayerCounts.Add(int.Parse(item.Name));
                        }
                    }
                }

                int count = FilterPlayerCounts.Count;
                if (count > 0)
                {
                    string text = count + " player count";
                    if (count > 1)
                    {
                        text += "s";
                    }

                    txtPlayerCountFilter.Text = text;
                    txtPlayerCountFilter1.Text = text;
                    txtPlayerCountFilter2.Text = text;
                }

                if (playerCountFilterScreen.IsChanged())
                {
                    needsUpdate = true;
                }
            }

            // Expansion names are expansion ids, plus "0" for the "(none)" item.
            if (expansionFilterScreen != null)
            {
                FilterExpansions = new List<int>();

                if (ExpansionFilters != null)
                {
                    foreach (FilterItem item in ExpansionFilters)
                    {
                        if (item.IsSelected)
                        {
                            FilterExpansions.Add(int.Parse(item.Name));
                        }
                    }
                }

                int count = FilterExpansions.Count;
                if (count > 0)
                {
                    string text = count + " expansion";
                    if (count > 1)
                    {
                        text += "s";
                    }

                    txtExpansionFilter.Text = text;
                    txtExpansionFilter1.Text = text;
                    txtExpansionFilter2.Text = text;
                }

                if (expansionFilterScreen.IsChanged())
                {
                    needsUpdate = true;
                }
            }

            // Reloads stats with the new filters and rebuilds only the visible tab. All three
            // flags are cleared first, so the other tabs rebuild when the user switches to them.
            if (needsUpdate)
            {
                int tab = Children.IndexOf(CurrentPage);

                tab1Loaded = false;
                tab2Loaded = false;
                tab3Loaded = false;

                // Cancelling the old source signals any LoadStats call still running from an
                // earlier trigger. The new source's token goes to this load.
                CancellationToken token = cancellationToken.Token;
                cancellationToken.Cancel();
                cancellationToken = new CancellationTokenSource();

                await Game.LoadStats(scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, cancellationToken.Token);

                if (tab == 0)
                {
                    LoadMainPage();
                    tab1Loaded = true;
                }
                else if (tab == 1)
                {
                    await CreateStatCharts();
                    tab2Loaded = true;
                }
                else if (tab == 2)
                {
                    await LoadPlayerAndRolesTable(FilterTags, FilterExpansions, FilterPlayerCounts);
                    tab3Loaded = true;
                }
            }
        }

        /// <summary>
        /// Loads the five chart controls one after another with the same filters and PlayFilter.
        /// lblNoStats is shown only when none of them has anything to display.
        /// </summary>
        public async Task CreateStatCharts()
        {
            if (Game == null)
            {
                return;
            }

            if (running)
            {
                return;
            }

            running = true;

            await chartBasicStats.LoadStats(Game, scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, PlayFilter);
            await chartRoundStats.LoadStats(Game, scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, PlayFilter);
            await chartExpansions.LoadStats(Game, scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, PlayFilter);
            await chartTags.LoadStats(Game, scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, PlayFilter);
            await chartScoresPerPlay.LoadStats(Game, scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, PlayFilter);

            if (!chartBasicStats.ShowScoresStats && !chartRoundStats.ShowRoundScoresStats && !chartExpansions.Show && !chartTags.Show && !chartScoresPerPlay.ShowScoresOverTime)
            {
                lblNoStats.IsVisible = true;
            }
            else
            {
                lblNoStats.IsVisible = false;
            }

            running = false;
        }

        /// <summary>
        /// Has two modes. While Game is null, it loads the game, its data, tags and score sheets,
        /// sets the binding context and builds the expansion and tag filter lists, without loading
        /// stats or building charts. Once Game is set, each call reloads stats with the current
        /// filters and rebuilds the overview charts.
        /// </summary>
        public async Task InitialiseAsync()
        {
            if (Game == null)
            {
                Game = App.Database.GetGame(gameId);
                if (Game == null)
                {
                    // When the id matches no game, the page is reduced to an error title with its
                    // tabs, toolbar items and play button hidden.
                    Title = "Error Loading Game";
                    tabOverview.IsVisible = false;
                    tabCharts.IsVisible = false;
                    tabPlayers.IsVisible = false;
                    ToolbarItems.Clear();
                    btnPlay.IsVisible = false;
                    return;
                }
                // Removing the handler before adding it keeps a single subscription on
                // Game.PropertyChanged.
                Game.PropertyChanged -= Game_PropertyChanged;
                Game.PropertyChanged += Game_PropertyChanged;

                await Game.LoadDataAsync();

                Game.Tags = App.Database.GetTagsForGameGroup(Game.ID);

                Title = Game.Title;
                lblPlayers.Text = $"{Game.MinPlayers}-{Game.MaxPlayers} players";

                scoreSheets = App.Database.GetUsedScoreSheets(game.ID);

                BindingContext = Game;
                // Win stats are shown when at least one used score sheet has ShowWinStats set.
                // With no score sheets, they are hidden.
                ShowWinStats = !scoreSheets.IsNullOrEmpty() && scoreSheets.Any(ss => ss.ShowWinStats);

                if (Game.Expansions != null)
                {
                    // The game's own id is excluded from its expansions. Both the expansion and
                    // tag lists start with a "(none)" item named "0".
                    List<Game> expansions = new List<Game>(Game.Expansions.Where(g => g.ID != Game.ID));
                    ExpansionFilters = new List<FilterItem>();
                    ExpansionFilters.Add(new FilterItem("0") { DisplayName = "(none)" });

                    foreach (Game expansion in expansions)
                    {
                        ExpansionFilters.Add(new FilterItem(expansion.ID.ToString()) { DisplayName = expansion.Title, Image = expansion.Thumbnail });
                    }
                }

                if (Game.Tags != null)
                {
                    List<Tag> tags = Game.Tags;
                    TagFilters = new List<FilterItem>();
                    TagFilters.Add(new FilterItem("0") { DisplayName = "(none)" });

                    foreach (Tag tag in tags)
                    {
                        TagFilters.Add(new FilterItem(tag.ID.ToString()) { DisplayName = tag.Name });
                    }
                }
            }
            else
            {
                chartDaysOfWeekLoader.IsRunning = true;
                chartLocationsLoader.IsRunning = true;
                chartLastMonthLoader.IsRunning = true;
                chartPlayersLoader.IsRunning = true;

                // Same cancel-and-replace step as in OnAppearing, so an overlapping reload cancels
                // the previous one.
                CancellationToken token = cancellationToken.Token;
                cancellationToken.Cancel();
                cancellationToken = new CancellationTokenSource();

                await Game.LoadStats(scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, cancellationToken.Token);

                LoadMainPage();
            }

            needsUpdating = false;
        }

        /// <summary>
        /// Refreshes DateList and keeps the previously selected date option if it is still offered.
        /// Otherwise it falls back to the first entry, and an empty DateList leaves the option
        /// unchanged.
        /// </summary>
        private async Task SetDates()
        {
            needsUpdating = false;

            if (Game == null)
            {
                return;
            }

            string selectedDate = Game.SelectedDateOption;

            await Game.GetDateRange();

            if (!Game.DateList.IsNullOrEmpty())
            {
                if (selectedDate != null && Game.DateList.Contains(selectedDate))
                {
                    Game.SelectedDateOption = selectedDate;
                }
                else
                {
                    Game.SelectedDateOption = Game.DateList.First();
                }
            }
        }

        /// <summary>
        /// Builds every overview chart from the stats already held by Game. Each builder shows or
        /// hides its own panel.
        /// </summary>
        private void LoadMainPage()
        {
            CreateCoopWinChart();
            CreatePlayerCountPieChart();
            CreateLastMonthPlaysChart();
            CreateDaysOfWeekPieChart();
            CreateLocationsPieChart();
            CreatePlayersChart();
            CreateDaysBetweenChart();
        }

        /// <summary>
        /// Builds a two-level table, passed to listPlayerStats as a delegate. Parent rows are
        /// players and child rows are roles, or the reverse when type is ByRole. Any other type
        /// value gives player parents.
        /// </summary>
        public async Task<List<PlayerGameStats>> GetData(DatabaseBase.enPlayerStats type, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, bool combineRoles)
        {
            List<PlayerGameStats> parentStats = null, childStats = null;
            DatabaseBase.enPlayerStats parentType = DatabaseBase.enPlayerStats.ByPlayer, childType = DatabaseBase.enPlayerStats.ByRole;
            if (type == DatabaseBase.enPlayerStats.ByRole)
            {
                parentType = DatabaseBase.enPlayerStats.ByRole;
                childType = DatabaseBase.enPlayerStats.ByPlayer;
            }

            // The database work runs on the thread pool. Any exception is logged, and whatever
            // parentStats holds is returned, which is null if the first query failed.
            await Task.Run(() =>
            {
                try
                {
                    parentStats = App.Database.GetPlayerStatsTable(parentType, false, game.ID, null, filterTags, filterExpansions, filterPlayerCounts, PlayFilter, true, combineRoles);
                    // Rows with an empty StatName are dropped from both levels.
                    parentStats.RemoveAll(p => string.IsNullOrEmpty(p.StatName));

                    List<PlayerGameStats> roundStats = new List<PlayerGameStats>();

                    // Round stats are merged only when some score sheet has rounds and some sheet
                    // uses BestOf round scoring. They are matched to rows by StatName.
                    if (scoreSheets.Any(ss => ss.HasRounds))
                    {
                        if (scoreSheets.Any(ss => ss.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                        {
                            roundStats = App.Database.GetPlayerGroupRoundStats(parentType, false, game.ID, null, filterTags, filterExpansions, filterPlayerCounts, PlayFilter, true, combineRoles);
                            foreach (PlayerGameStats stat in parentStats)
                            {
                                PlayerGameStats round = roundStats.FirstOrDefault(s => string.Equals(s.StatName, stat.StatName));
                                if (round != null)
                                {
                                    stat.AddRoundStats(round);
                                }
                            }
                        }
                    }

                    childStats = App.Database.GetPlayerStatsTable(childType, true, game.ID, null, filterTags, filterExpansions, filterPlayerCounts, PlayFilter, true, combineRoles);

                    if (!childStats.IsNullOrEmpty())
                    {
                        childStats.RemoveAll(p => string.IsNullOrEmpty(p.StatName));
                        
                        if (scoreSheets.Any(ss => ss.HasRounds))
                        {
                            if (scoreSheets.Any(ss => ss.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf))
                            {
                                roundStats = App.Database.GetPlayerGroupRoundStats(childType, true, game.ID, null, filterTags, filterExpansions, filterPlayerCounts, PlayFilter, true, combineRoles);
                                foreach (PlayerGameStats stat in childStats)
                                {
                                    PlayerGameStats round = roundStats.FirstOrDefault(s => s.StatName.Equals(stat.StatName));
                                    if (round != null)
                                    {
                                        stat.AddRoundStats(round);
                                    }
                                }
                            }
                        }

                        // Children are attached under the parent whose StatName equals their
                        // ParentStatName. A child with no matching parent is left out of the
                        // result.
                        foreach (PlayerGameStats stat in parentStats)
                        {
                            if (childStats.Any(r => string.Equals(r.ParentStatName, stat.StatName)))
                            {
                                stat.AddRange(childStats.Where(r => string.Equals(r.ParentStatName, stat.StatName)));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex);
                }
            });

            return parentStats;
        }

        /// <summary>
        /// Chooses the grouping from the prefix of listPlayerStats.CurrentType, so "Players+Roles"
        /// counts as Players and "Roles+Players" as Roles. Any other value loads nothing.
        /// </summary>
        public async Task LoadPlayerAndRolesTable(List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts)
        {
            if (Game == null)
            {
                return;
            }
            
            if (listPlayerStats.CurrentType.StartsWith("Players"))
            {
                await listPlayerStats.Initialise(DatabaseBase.enPlayerStats.ByPlayer, scoreSheets, game, new string[] { "Players", "Players+Roles", "Roles", "Roles+Players" }, GetData, filterTags, filterExpansions, filterPlayerCounts);
            }
            else if(listPlayerStats.CurrentType.StartsWith("Roles"))
            {
                await listPlayerStats.Initialise(DatabaseBase.enPlayerStats.ByRole, scoreSheets, game, new string[] { "Players", "Players+Roles", "Roles", "Roles+Players" }, GetData, filterTags, filterExpansions, filterPlayerCounts);
            }
        }

        /// <summary>
        /// After the first load, InitialiseAsync reloads stats and rebuilds the overview. The chart
        /// and table tabs are marked stale so they rebuild with the refreshed stats.
        /// </summary>
        private async void pnlOverviewRefresh_Refreshing(object sender, EventArgs e)
        {
            chartDaysOfWeekLoader.IsRunning = true;
            chartLocationsLoader.IsRunning = true;
            chartLastMonthLoader.IsRunning = true;
            chartPlayersLoader.IsRunning = true;

            await InitialiseAsync();

            tab2Loaded = false;
            tab3Loaded = false;
            pnlOverviewRefresh.IsRefreshing = false;
        }

        /// <summary>
        /// The stats charts tab is marked stale here, and the chart refresh below marks this table
        /// tab stale in turn.
        /// </summary>
        private async void pnlPlayerTablesRefresh_Refreshing(object sender, EventArgs e)
        {
            await InitialiseAsync();
            await LoadPlayerAndRolesTable(FilterTags, FilterExpansions, FilterPlayerCounts);

            tab2Loaded = false;
            pnlPlayerTablesRefresh.IsRefreshing = false;
        }

        private async void pnlChartRefresh_Refreshing(object sender, EventArgs e)
        {
            await InitialiseAsync();
            await CreateStatCharts();

            tab3Loaded = false;
            pnlChartRefresh.IsRefreshing = false;
        }

        /// <summary>
        /// Lazily builds the newly selected tab when its flag says it is stale, then marks it
        /// loaded.
        /// </summary>
        protected override async void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            int tab = Children.IndexOf(CurrentPage);
            if (tab == 0)
            {
                if (!tab1Loaded)
                {
                    await InitialiseAsync();
                    tab1Loaded = true;
                }
            }
            else if(tab == 1)
            {
                if (!tab2Loaded)
                {
                    await CreateStatCharts();
                    tab2Loaded = true;
                }
            }
            else if (tab == 2)
            {
                if (!tab3Loaded)
                {
                    await LoadPlayerAndRolesTable(FilterTags, FilterExpansions, FilterPlayerCounts);
                    tab3Loaded = true;
                }
            }
        }

        /// <summary>
        /// Creates an empty "Any" filter on first use. The pushed page edits that object, and
        /// OnAppearing then checks HasChanged, saves it and reloads.
        /// </summary>
        private async void PlayerFilter_Clicked(object sender, EventArgs e)
        {
            if (Game.PlayerFilter == null)
            {
                Game.PlayerFilter = new PlayerFilter() { Type = PlayerFilter.enType.Any, SelectedPlayers = new List<Player>() };
            }

            PlayerMultiSelectPage page = new PlayerMultiSelectPage(Game.PlayerFilter);
            await Navigation.PushAsync(page, false);
        }

        private async void HelpDaysBetween_Clicked(object sender, EventArgs e)
        {
            await App.RootPage.DisplayAlert("Days Between Plays Histogram", "This is a histogram which shows how often you go between plays. Being a histogram it lumps together values evenly between the min and max X values.\n\nUse the slider to cull outliers at the top end to get a more detailed view.", "OK");
        }

        /// <summary>
        /// The chart is rebuilt from the slider only once daysBetweenSliderInit is true.
        /// </summary>
        private void sliderDaysBetween_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (daysBetweenSliderInit)
            {
                CreateDaysBetweenChart();
            }
        }

        /// <summary>
        /// Choosing "Custom" opens the date range popup. A missing start becomes EarliestDate and a
        /// missing end becomes now. An end on or before the start becomes the start plus one day,
        /// so equal days give a one-day range.
        /// </summary>
        private async void Game_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(Game.SelectedDateOption)) && Game.SelectedDateOption == "Custom")
            {
                if (await Navigation.ShowPopupAsync(new Popups.CustomDateRange(Game.SelectedDate, Game.SelectedDateTo, Game.EarliestDate.Year)) is Popups.DateRange selection)
                {
                    if (selection.StartDate == DateTime.MinValue)
                    {
                        selection.StartDate = Game.EarliestDate;
                    }
                    Game.SelectedDate = selection.StartDate;

                    if (selection.EndDate == DateTime.MinValue)
                    {
                        selection.EndDate = DateTime.Now;
                    }
                    if (selection.EndDate <= selection.StartDate)
                    {
                        selection.EndDate = selection.StartDate.AddDays(1);
                    }
                    Game.SelectedDateTo = selection.EndDate;
                }
                else
                {
                    // Cancelling the popup reverts to "All". That assignment raises
                    // PropertyChanged again, and this handler reloads for "All" through the
                    // DateDisplay path if Game raises it.
                    Game.SelectedDateOption = "All";
                    return;
                }
            }

            // Reloads stats when DateDisplay changes or a custom range has just been chosen. It
            // uses the same cancel-and-replace step and visible-tab rebuild as OnAppearing.
            if (e.PropertyName.Equals(nameof(Game.DateDisplay)) || (e.PropertyName.Equals(nameof(Game.SelectedDateOption)) && Game.SelectedDateOption == "Custom"))
            {
                if (Game.SelectedDateOption != null)
                {
                    int tab = Children.IndexOf(CurrentPage);
                    tab1Loaded = false;
                    tab2Loaded = false;
                    tab3Loaded = false;

                    CancellationToken token = cancellationToken.Token;
                    cancellationToken.Cancel();
                    cancellationToken = new CancellationTokenSource();

                    await Game.LoadStats(scoreSheets, FilterTags, FilterExpansions, FilterPlayerCounts, cancellationToken.Token);

                    if (tab == 0)
                    {
                        LoadMainPage();
                        tab1Loaded = true;
                    }
                    else if (tab == 1)
                    {
                        await CreateStatCharts();
                        tab2Loaded = true;
                    }
                    else if (tab == 2)
                    {
                        await LoadPlayerAndRolesTable(FilterTags, FilterExpansions, FilterPlayerCounts);
                        tab3Loaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Raising DateDisplay after a step drives the reload in Game_PropertyChanged. Steps are
        /// blocked at the year or month of EarliestDate.
        /// </summary>
        private void DatePrev_Clicked(object sender, EventArgs e)
        {
            if (Game.SelectedDateOption == "Year")
            {
                if (Game.SelectedDate.Year > Game.EarliestDate.Year)
                {
                    Game.SelectedDate = Game.SelectedDate.AddYears(-1);
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
            else if (Game.SelectedDateOption == "Month")
            {
                // Year*12+Month turns a date into one month index. An earliest date in month 11 of
                // year Y gives Y*12+11, and a selection in month 1 of year Y+1 gives Y*12+13, so
                // two backward steps are allowed before the check stops them.
                if (Game.SelectedDate.Year * 12 + Game.SelectedDate.Month > Game.EarliestDate.Year * 12 + Game.EarliestDate.Month)
                {
                    Game.SelectedDate = Game.SelectedDate.AddMonths(-1);
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
        }

        /// <summary>
        /// Mirrors DatePrev_Clicked, bounded by the current year or month from DateTime.Now.
        /// </summary>
        private void DateNext_Clicked(object sender, EventArgs e)
        {
            if (Game.SelectedDateOption == "Year")
            {
                if (Game.SelectedDate.Year < DateTime.Now.Year)
                {
                    Game.SelectedDate = Game.SelectedDate.AddYears(1);
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
            else if (Game.SelectedDateOption == "Month")
            {
                if (Game.SelectedDate.Year * 12 + Game.SelectedDate.Month < DateTime.Now.Year * 12 + DateTime.Now.Month)
                {
                    Game.SelectedDate = Game.SelectedDate.AddMonths(1);
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
        }

        /// <summary>
        /// The three filter panels and their three icons are toggled together, taking the new state
        /// from pnlFilters alone.
        /// </summary>
        private void FilterExpand_Clicked(object sender, EventArgs e)
        {
            bool expand = !this.pnlFilters.IsVisible;
            this.pnlFilters.IsVisible = this.pnlFilters1.IsVisible = this.pnlFilters2.IsVisible = expand;

            if (expand)
            {
                this.expandImg.Source = "collapse.png";
                this.expandImg1.Source = "collapse.png";
                this.expandImg2.Source = "collapse.png";
            }
            else
            {
                this.expandImg.Source = "expand.png";
                this.expandImg1.Source = "expand.png";
                this.expandImg2.Source = "expand.png";
            }
        }

        /// <summary>
        /// Same custom range popup and normalisation as Game_PropertyChanged, except that
        /// cancelling here leaves the current range unchanged.
        /// </summary>
        private async void DateDisplay_Tapped(object sender, EventArgs e)
        {
            if (Game.SelectedDateOption == "Custom")
            {
                if (await Navigation.ShowPopupAsync(new Popups.CustomDateRange(Game.SelectedDate, Game.SelectedDateTo, Game.EarliestDate.Year)) is Popups.DateRange selection)
                {
                    if (selection.StartDate == DateTime.MinValue)
                    {
                        selection.StartDate = Game.EarliestDate;
                    }
                    Game.SelectedDate = selection.StartDate;

                    if (selection.EndDate == DateTime.MinValue)
                    {
                        selection.EndDate = DateTime.Now;
                    }
                    if (selection.EndDate <= selection.StartDate)
                    {
                        selection.EndDate = selection.StartDate.AddDays(1);
                    }
                    Game.SelectedDateTo = selection.EndDate;
                }
            }
            else if (Game.SelectedDateOption == "Month")
            {
                if (await Navigation.ShowPopupAsync(new Popups.MonthPicker(Game.SelectedDate, Game.EarliestDate.Year)) is DateTime selection)
                {
                    // A MinValue result from the month picker is replaced by EarliestDate.
                    if (selection == DateTime.MinValue)
                    {
                        selection = Game.EarliestDate;
                    }
                    Game.SelectedDate = selection;
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
            else if (Game.SelectedDateOption == "Year")
            {
                // Offers every year from EarliestDate's year to the current year inclusive. For
                // example, an earliest year three years back gives four choices. A chosen year
                // becomes the first day of that year.
                var result = await DisplayActionSheet("Select Year", "Cancel", null, Enumerable.Range(Game.EarliestDate.Year, DateTime.Now.Year - Game.EarliestDate.Year + 1).Select(y => y.ToString()).ToArray());
                if (result != null && result != "Cancel")
                {
                    Game.SelectedDate = new DateTime(int.Parse(result), 1, 1);
                    Game.OnPropertyChanged(nameof(Game.DateDisplay));
                }
            }
        }

        /// <summary>
        /// Kept so OnAppearing can ask the last opened screen IsChanged after the user returns.
        /// Each click wraps the same ExpansionFilters list, so selections stored on its items
        /// persist between visits.
        /// </summary>
        private TypeFilter expansionFilterScreen;
        private List<FilterItem> ExpansionFilters;
        private async void ExpansionFilter_Clicked(object sender, EventArgs e)
        {
            expansionFilterScreen = new TypeFilter(ExpansionFilters, false, null);
            await Navigation.PushAsync(expansionFilterScreen);
        }

        private TypeFilter playerCountFilterScreen;
        private List<FilterItem> PlayerCountFilters;
        /// <summary>
        /// The player count list is built from the database on the first click only and reused
        /// afterwards. Each item's name is the count as text, which OnAppearing parses back to an
        /// int.
        /// </summary>
        private async void PlayerCountFilter_Clicked(object sender, EventArgs e)
        {
            if (PlayerCountFilters == null)
            {
                PlayerCountFilters = new List<FilterItem>();
                List<Play> counts = App.Database.GetPlayerCounts(Game.ID);
                if (counts != null)
                {
                    foreach (Play count in counts)
                    {
                        PlayerCountFilters.Add(new FilterItem(count.PlayerCount.ToString()) { DisplayName = ($"{count.PlayerCount} player") });
                    }
                }
            }
            
            playerCountFilterScreen = new TypeFilter(PlayerCountFilters, false, null);
            await Navigation.PushAsync(playerCountFilterScreen);
        }

        /// <summary>
        /// Kept for the IsChanged check in OnAppearing. It wraps the TagFilters list that
        /// InitialiseAsync built.
        /// </summary>
        private TypeFilter tagFilterScreen;
        private List<FilterItem> TagFilters;
        private async void TagFilter_Clicked(object sender, EventArgs e)
        {
            tagFilterScreen = new TypeFilter(TagFilters, true, null);
            await Navigation.PushAsync(tagFilterScreen);
        }

        private async void HelpMargin_Clicked(object sender, EventArgs e)
        {
            await App.RootPage.DisplayAlert("Largest Margin", "This will show the largest margin between the 1st and 2nd player for all plays.\n\nFor plays with a target score, it will use the largest margin between each player and the target score.", "OK");
        }

        /// <summary>
        /// Finds VisualElement's non-public InvalidateMeasure by name through reflection and calls
        /// it on the picker, so the picker is measured again after its selection changes. If no
        /// method with that name is found, nothing happens.
        /// </summary>
        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker view = sender as Picker;
            if (view != null)
            {
                var method = typeof(VisualElement).GetTypeInfo().DeclaredMethods.FirstOrDefault(x => x.Name == "InvalidateMeasure");
                if (method != null) method.Invoke(view, null);
            }
        }
    }
}
