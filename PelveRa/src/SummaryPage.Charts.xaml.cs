/*
 * Builds the OxyPlot charts on a tabbed summary page whose binding context is a Summary for all
 * plays, one player or one location, and handles the page's taps and scrolling. Each chart builder
 * reads its data from Summary, uses the chart factories on App.RootPage, then shows or hides the
 * chart's panel and stops its loading indicator. Tap handlers rebuild the same series and push a
 * full-screen chart page. A "RefreshPlays" message marks the data stale and clears isInitialised,
 * which keeps OnSizeAllocated from rebuilding charts. Both scroll handlers share prevY and
 * lastDirectionWasUp to slide the floating play buttons out of view and back.
 */
using PelveRa.Controls.Charts;
using PelveRa.Popups;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PelveRa.Popups.ActivePlay;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummaryPage : TabbedPage
    {
        /// <summary>
        /// needsUpdating and isInitialised are reset by the "RefreshPlays" subscription;
        /// lastDirectionWasUp is set true when ScrollY grows and records whether the play buttons
        /// are currently slid aside.
        /// </summary>
        bool isInitialised, needsUpdating = true, checkAchievements = true, lastDirectionWasUp;
        /// <summary>
        /// Scroll position from the previous scroll event, shared by both scroll handlers so either
        /// view drives the same button state.
        /// </summary>
        double prevY = 0;
        CancellationTokenSource cancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Last allocated size, compared in OnSizeAllocated so that repeated allocations of the
        /// same size do not rebuild charts.
        /// </summary>
        double height, width;
        bool tab1Loaded, tab2Loaded;
        TagListPage tagListPage;
        TypeFilter playerCountFilterScreen;

        public SummaryPage()
        {
            BindingContext = new Summary();
            InitializeComponent();

            // The Summary property casts BindingContext, so this subscription must come after
            // BindingContext is assigned above.
            Summary.PropertyChanged += Summary_PropertyChanged;

            SetTapGestures();
            ToolbarItems.Clear();
            // Besides marking data stale, this overall-summary variant clears the selected date
            // option and, when Summary has no data, awaits SetDates.
            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", async (sender) => {
                needsUpdating = true;
                Summary.selectedDateOption = null;
                isInitialised = false;

                if (!Summary.HasData)
                    await SetDates();
            });

            SetHIndexLabels();
        }

        public SummaryPage(Player player)
        {
            InitializeComponent();
            Title = player.Name;
            BindingContext = new Summary(player);
            Summary.PropertyChanged += Summary_PropertyChanged;
            SetTapGestures();

            // Player and location summaries only mark themselves stale here; they keep their
            // selected date option.
            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", (sender) => {
                needsUpdating = true;
                isInitialised = false;
            });

            SetHIndexLabels();
        }

        public SummaryPage(Location location)
        {
            InitializeComponent();
            Title = location.Name;
            BindingContext = new Summary(location);
            Summary.PropertyChanged += Summary_PropertyChanged;
            SetTapGestures();

            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", (sender) => {
                needsUpdating = true;
                isInitialised = false;
            });

            SetHIndexLabels();
        }

        /// <summary>
        /// Hard cast of the binding context, so assigning anything other than a Summary to
        /// BindingContext makes every member that reads Summary throw InvalidCastException.
        /// </summary>
        Summary Summary => (Summary)BindingContext;

        void CreateDaysOfWeekPieChart()
        {
            // A new model is assigned on every call, so repeated calls do not pile series onto an
            // old model.
            chartDaysOfWeek.Model = App.RootPage.PieModel("Days of Week");

            if (!Summary.DaysOfWeekChartData.IsNullOrEmpty() && !Summary.DaysOfWeekChartData.PieSlices.IsNullOrEmpty())
            {
                // Slices are ordered by the integer value of the enDayOfWeek member whose name
                // equals the slice label; a label that names no member makes Enum.Parse throw
                // ArgumentException.
                List<PieSlice> slices = Summary.DaysOfWeekChartData.PieSlices.OrderBy(slice => (int)Enum.Parse(typeof(enDayOfWeek), slice.Label)).ToList();
                PieSeries series = App.RootPage.PieSeries(slices);
                chartDaysOfWeek.Model.Series.Add(series);

                legendDaysOfWeek.Refresh(series, 9, false);

                pnlDaysOfWeek.IsVisible = true;
            }
            else
            {
                pnlDaysOfWeek.IsVisible = false;
            }

            // Reached on both branches, so the loader stops whether or not there was data to plot.
            chartDaysOfWeekLoader.IsRunning = false;
        }

        async void chartDaysOfWeek_Tapped(object sender, EventArgs e)
        {
            // Only nulls are checked here, so a non-null but empty slice list still opens the
            // large chart.
            if (Summary?.DaysOfWeekChartData?.PieSlices != null)
            {
                List<PieSlice> slices = Summary.DaysOfWeekChartData.PieSlices.OrderBy(slice => (int)Enum.Parse(typeof(enDayOfWeek), slice.Label)).ToList();
                PieSeries series = App.RootPage.PieSeries(slices);
                await Navigation.PushAsync(new LargeChart("Days of Week", series), false);
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Ignores zero or negative sizes and any allocation that comes before initialisation,
            // or after a refresh has cleared isInitialised.
            if (width <= 0 || height <= 0 || !isInitialised)
                return;

            // Only the players and days-between charts are rebuilt, since both size themselves
            // from the screen width; turning a 400x800 page to 800x400 rebuilds them, while a
            // second 800x400 allocation returns without work.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                if (Summary.PlayersData != null)
                    CreatePlayersChart();

                if (Summary.DaysBetweenPlays != null)
                    CreateDaysBetweenChart();
            }
        }

        void CreatePlayersChart()
        {
            OxyPlot.Xamarin.Forms.PlotView barChart = chartPlayers;

            double screenWidth = DeviceDisplay.MainDisplayInfo.Width;
            // Converts physical pixels to device-independent units, e.g. 1080 px at density 2.75
            // gives about 392.7 units.
            double totalScreenWidth = screenWidth / DeviceDisplay.MainDisplayInfo.Density;

            if (!Summary.PlayersData.IsNullOrEmpty())
            {
                // A player's summary shows the people played with, so the title changes from
                // "Players" to "Played With".
                if (Summary.Player != null)
                    barChart.Model = Summary.PlayersData.GetPlotModel("Played With", totalScreenWidth, 50);
                else
                    barChart.Model = Summary.PlayersData.GetPlotModel("Players", totalScreenWidth, 50);

                // This width is taken from the same density-adjusted width passed to the plot
                // model.
                barChart.WidthRequest = totalScreenWidth - 100;

                barChart.IsVisible = true;
            }
            else
            {
                barChart.IsVisible = false;
            }

            chartPlayersLoader.IsRunning = false;
        }

        async void chartPlayers_Tapped(object sender, EventArgs e)
        {
            if (Summary?.PlayersData != null)
            {
                // Reuses the title of the model currently shown so the large chart matches the
                // small one.
                if (chartPlayers?.Model != null)
                    await Navigation.PushAsync(new LargeChart(Summary.PlayersData, chartPlayers.Model.Title), false);
            }
        }

        void CreateLastMonthPlaysChart()
        {
            chartLastMonth.Model = App.RootPage.BarModel("Plays Over Time");

            if (!Summary.LastMonthPlaysData.IsNullOrEmpty())
            {
                // The axis runs from DateFrom to the day before DateTo.
                DateTimeAxis datetimeAxis = App.RootPage.ColumnDateAxis(Summary.DateFrom, Summary.DateTo.AddDays(-1), Summary.ChartStepSize);
                chartLastMonth.Model.Axes.Add(datetimeAxis);

                double maxPlays = 0;

                // Each point list becomes its own bar series of width 10, and maxPlays keeps the
                // largest Y over all of them to scale the Y axis; with series maxima 3 and 7 the
                // axis is built for 7. An empty inner list makes Max throw
                // InvalidOperationException.
                foreach (List<DataPoint> points in Summary.LastMonthPlaysData)
                {
                    LinearBarSeries series = new LinearBarSeries() { BarWidth = 10 };
                    series.Points.AddRange(points);
                    chartLastMonth.Model.Series.Add(series);

                    double maxPlaysInSeries = points.Max(v => v.Y);
                    maxPlays = Math.Max(maxPlays, maxPlaysInSeries);
                }

                var linearAxis1 = App.RootPage.ColumnYAxis(maxPlays);
                chartLastMonth.Model.PlotAreaBorderThickness = new OxyThickness(0);
                chartLastMonth.Model.Axes.Add(linearAxis1);

                // Data made only of zero counts hides the chart even though series were added.
                chartLastMonth.IsVisible = maxPlays > 0;

                // Passing true makes OxyPlot re-read the series data and axes that were just added
                // before redrawing.
                chartLastMonth.Model.InvalidatePlot(true);
            }
            else
            {
                chartLastMonth.IsVisible = false;
            }

            chartLastMonthLoader.IsRunning = false;
        }

        async void chartLastMonth_Tapped(object sender, EventArgs e)
        {
            // Hands the raw point lists and date range to the large chart, which builds its own
            // axes from the same step size.
            await Navigation.PushAsync(new LargeChart(Summary.LastMonthPlaysData, Summary.DateFrom, Summary.DateTo, Summary.ChartStepSize), false);
        }

        void CreateDaysBetweenChart()
        {
            // Both histograms must have data; if either is null or empty the whole chart is
            // hidden.
            if (!Summary.DaysBetweenPlays.IsNullOrEmpty() && !Summary.DaysBetweenPlaysOfSameGame.IsNullOrEmpty())
            {
                double totalScreenWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
                chartDaysBetween.CreateDaysBetweenChart(Summary.DaysBetweenPlays, Summary.DaysBetweenPlaysOfSameGame, totalScreenWidth);
                chartDaysBetween.IsVisible = true;
            }
            else
            {
                chartDaysBetween.IsVisible = false;
            }

            chartDaysBetweenLoader.IsRunning = false;
        }

        async void chartDaysBetween_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new LargeHistogram(Summary.DaysBetweenPlays, Summary.DaysBetweenPlaysOfSameGame), false);
        }

        void CreatePlayerCountPieChart()
        {
            // The early return leaves the previous model in place and only hides the panel.
            if (Summary.PlayerCountPieChartData.IsNullOrEmpty() || Summary.PlayerCountPieChartData.PieSlices.Count == 0)
            {
                pnlPlayerCount.IsVisible = false;
                return;
            }

            // Slices are sorted on the number before the first "p" in the label, so "10p" comes
            // after "2p" rather than before it as a text sort would; a label with no "p" makes
            // Substring throw ArgumentOutOfRangeException.
            PieSeries series = App.RootPage.PieSeries(Summary.PlayerCountPieChartData.PieSlices.OrderBy(s => int.Parse(s.Label.Substring(0, s.Label.IndexOf("p")))).ToList());
            ViewResolvingPlotModel model = App.RootPage.PieModel("Player Counts");
            model.Series.Add(series);
            chartPlayerCount.Model = model;
            legendPlayerCount.Refresh(series);
            pnlPlayerCount.IsVisible = true;
        }

        async void chartPlayerCount_Tapped(object sender, EventArgs e)
        {
            if (!Summary.PlayerCountPieChartData.IsNullOrEmpty() && !Summary.PlayerCountPieChartData.PieSlices.IsNullOrEmpty())
            {
                PieSeries series = App.RootPage.PieSeries(Summary.PlayerCountPieChartData.PieSlices.OrderBy(s => int.Parse(s.Label.Substring(0, s.Label.IndexOf("p")))).ToList());
                await Navigation.PushAsync(new LargeChart("Player Counts", series), false);
            }
        }

        void CreateLocationsPieChart()
        {
            chartLocations.Model = App.RootPage.PieModel("Locations");

            if (!Summary.LocationPieChartData.IsNullOrEmpty() && !Summary.LocationPieChartData.PieSlices.IsNullOrEmpty())
            {
                PieSeries series = App.RootPage.PieSeries(Summary.LocationPieChartData.PieSlices);
                chartLocations.Model.Series.Add(series);

                legendLocations.Refresh(series, 9, false);

                pnlLocations.IsVisible = true;
            }
            else
            {
                pnlLocations.IsVisible = false;
            }

            chartLocationsLoader.IsRunning = false;
        }

        async void chartLocations_Tapped(object sender, EventArgs e)
        {
            if (!Summary.LocationPieChartData.IsNullOrEmpty() && !Summary.LocationPieChartData.PieSlices.IsNullOrEmpty())
            {
                // MaxSliceCount is set to 16 on the shared Summary data before PieSlices is read,
                // and it is left at that value afterwards.
                Summary.LocationPieChartData.MaxSliceCount = 16;
                PieSeries series = App.RootPage.PieSeries(Summary.LocationPieChartData.PieSlices);
                await Navigation.PushAsync(new LargeChart("Locations", series), false);
            }
        }

        async void gridPlays_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Only Game items open the game stats page; any other tapped item does nothing.
                if (e.Item is Game game)
                {
                    GameStatsPage gamePage = new GameStatsPage(game.ID);
                    await Navigation.PushAsync(gamePage, false);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, because an exception escaping an async void
                // handler would not be caught by any caller.
                Log.WriteError(ex);
            }
        }

        async void HelpHIndex_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("H-Index", "Your H-Index is the highest value at which the number of games equals the number of plays of each. Eg playing 10 games at least 10 times each for a H-Index of 10. \n\nBoard Record will show you the next several games you need to play and how many times in order to increase your H-Index by one.", "OK");
        }

        async void scrollview_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Scrolling down by more than 10 units hides the buttons and scrolling up by more than
            // 20 shows them again; the wider threshold upward keeps small jitters from toggling
            // them. Because prevY is updated on every event, a slow scroll whose steps are each 10
            // units or less never hides the buttons.
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (!lastDirectionWasUp)
                {
                    playButton.Source = "play.png";
                    playButton2.Source = "play.png";
                    // The animations run one after another: hiding takes about 520 ms
                    // (250+10+250+10) and showing about 1500 ms (250+250+500+500).
                    await playButton.TranslateTo(55, 0, 250);
                    await playButtonText.FadeTo(0, 10);
                    await playButton2.TranslateTo(55, 0, 250);
                    await playButtonText2.FadeTo(0, 10);
                }

                lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - prevY) > 20)
            {
                if (lastDirectionWasUp)
                {
                    await playButton.TranslateTo(0, 0, 250);
                    await playButton2.TranslateTo(0, 0, 250);
                    playButton.Source = "playBlank.png";
                    playButton2.Source = "playBlank.png";
                    await playButtonText.FadeTo(1, 500);
                    await playButtonText2.FadeTo(1, 500);
                }

                lastDirectionWasUp = false;
            }

            // Written only after any animation has finished, so events that arrive during an
            // animation still compare against the older position.
            prevY = e.ScrollY;
        }

        async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Same logic as scrollview_Scrolled, using the same shared prevY and
            // lastDirectionWasUp.
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (!lastDirectionWasUp)
                {
                    playButton.Source = "play.png";
                    playButton2.Source = "play.png";
                    await playButton.TranslateTo(55, 0, 250);
                    await playButtonText.FadeTo(0, 10);
                    await playButton2.TranslateTo(55, 0, 250);
                    await playButtonText2.FadeTo(0, 10);
                }

                lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - prevY) > 20)
            {
                if (lastDirectionWasUp)
                {
                    await playButton.TranslateTo(0, 0, 250);
                    await playButton2.TranslateTo(0, 0, 250);
                    playButton.Source = "playBlank.png";
                    playButton2.Source = "playBlank.png";
                    await playButtonText.FadeTo(1, 500);
                    await playButtonText2.FadeTo(1, 500);
                }

                lastDirectionWasUp = false;
            }

            prevY = e.ScrollY;
        }

        async void NewPlayClicked(object sender, EventArgs e)
        {
            // With no play in progress, the game list opens directly in single-select mode.
            if (App.ActivePlay == null)
            {
                GameListPage page = new GameListPage(GameListPage.enscreenType.SingleSelect);
                await Navigation.PushAsync(page, false);
            }
            else
            {
                object result = await Navigation.ShowPopupAsync(new Popups.ActivePlay(false));

                // Any result that is not an enActivePlayResult, such as a dismissed popup, leaves
                // the active play untouched.
                if (result is enActivePlayResult)
                {
                    enActivePlayResult activePayResult = (enActivePlayResult)result;

                    if (activePayResult == enActivePlayResult.StartNew)
                    {
                        // Delete current
                        App.Database.DeleteItem(App.ActivePlay);
                        // Cleared after the database delete so that the next tap on the play
                        // button goes straight to the game list.
                        App.ActivePlay = null;

                        GameListPage page = new GameListPage(GameListPage.enscreenType.SingleSelect);
                        await Navigation.PushAsync(page, false);
                    }
                    else if (activePayResult == enActivePlayResult.GoTo)
                    {
                        // Resumes the existing play through the menu page instead of opening the
                        // game list.
                        App.MenuPage.ActivePlayClicked(false, true);
                    }
                }
            }
        }
    }
}
