/*
 * Hosts the app's flyout shell and offers shared chart helpers. Menu selections come in through
 * NavigateFromMenu, which builds each detail page on first use and keeps it in a dictionary. Later
 * selections of the same entry reuse that page. The play and premium pages are wrapped fresh on
 * each call and are never cached. All three navigation methods update the shared
 * currentPage/previousPage pair. The rest of the class returns new, preconfigured OxyPlot axes,
 * plot models and pie series for other pages to build charts with.
 */
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PelveRa
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [DesignTimeVisible(false)]
    public partial class MainPage : FlyoutPage
    {

        /// <summary>
        /// Maps each menu label to its NavigationPage. Each page is built once and then reused, so
        /// its navigation stack survives switching between menu entries.
        /// </summary>
        Dictionary<string, NavigationPage> MenuPages = new Dictionary<string, NavigationPage>();
        /// <summary>
        /// Holds the key that was current before the last switch. A switch away from ActivePlay
        /// does not overwrite it.
        /// </summary>
        public string previousPage;
        /// <summary>
        /// Starts as Summary, so the first navigation away records Summary as the previous page.
        /// </summary>
        string currentPage = "Summary";

        public MainPage()
        {
            InitializeComponent();

            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Default;

            // Fires only on the first launch of a newly installed version, and never on the very
            // first install.
            if (Xamarin.Essentials.VersionTracking.IsFirstLaunchForCurrentVersion && !Xamarin.Essentials.VersionTracking.IsFirstLaunchEver)
            {
                try
                {
                    string whatsNew = "";
                    // Android users get an extra block of text placed before the shared list of
                    // changes.
                    if (Device.RuntimePlatform == "Android")
                    {
                        whatsNew += "Now available on iOS!\n\nTell Your Friends!\n\nTo celebrate premium is on sale til Jan 4!\n\n";
                    }
                    whatsNew += "• Fixed issue with loading images that are too large\n• Adding padding to expansion list\n• Added player count filter to summary page\n";
                    // The alert task is not awaited, because a constructor cannot await. The catch
                    // therefore only covers exceptions thrown while the alert starts.
                    DisplayAlert(Xamarin.Essentials.VersionTracking.CurrentVersion, whatsNew, "OK");
                }
                catch (Exception e) { Log.WriteError(e, true); }
            }
        }

        public async Task NavigateFromMenu(string menu)
        {

            // The menu value must be one of the eight labels below. Any other label adds nothing,
            // and the lookup that follows throws KeyNotFoundException.
            if (!MenuPages.ContainsKey(menu))
            {
                switch (menu)
                {
                    case "Summary":
                        // Wraps the existing summaryPage instance instead of creating a new
                        // summary page.
                        MenuPages.Add(menu, new NavigationPage(summaryPage));
                        break;
                    case "Games":
                        MenuPages.Add(menu, new NavigationPage(new GameListPage(GameListPage.enscreenType.List)));
                        break;
                    case "Plays":
                        MenuPages.Add(menu, new NavigationPage(new PlayListPage()));
                        break;
                    case "Players":
                        MenuPages.Add(menu, new NavigationPage(new PlayerListPage()));
                        break;
                    case "Locations":
                        MenuPages.Add(menu, new NavigationPage(new LocationListPage()));
                        break;
                    case "Game Picker":
                        MenuPages.Add(menu, new NavigationPage(new GamePicker()));
                        break;
                    case "Achievements":
                        MenuPages.Add(menu, new NavigationPage(new Achievements()));
                        break;
                    case "Settings":
                        MenuPages.Add(menu, new NavigationPage(new Settings()));
                        break;
                }
            }

            NavigationPage newPage = MenuPages[menu];
            // If the chosen page is already the Detail, nothing happens, and the flyout is not
            // closed either.
            if (newPage != null && Detail != newPage)
            {
                // Bar colours and the iOS status bar text mode are applied again every time a
                // cached page is shown.
                newPage.BarBackgroundColor = (Color)App.Current.Resources["colorPrimary"];
                newPage.BarTextColor = Color.White;
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.NavigationPage.SetStatusBarTextColorMode(newPage.On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.StatusBarTextColorMode.MatchNavigationBarTextLuminosity);

                // Example: Summary, then the play page, then Games. Opening the play page sets
                // previous to Summary and current to ActivePlay. Choosing Games then leaves
                // previous as Summary, because current was ActivePlay, and sets current to Games.
                if (currentPage != "ActivePlay") { previousPage = currentPage; }
                currentPage = menu;

                Detail = newPage;
                // On Android it waits 100 ms after swapping Detail before hiding the flyout.
                if (Device.RuntimePlatform == "Android")
                    await Task.Delay(100);

                IsPresented = false;
            }

        }

        /// <summary>
        /// Shows a play page outside the menu cache. A new NavigationPage is made on each call, and
        /// the menu selection is cleared so no menu entry stays highlighted.
        /// </summary>
        public void NavigateToPlayPage(PlayPage playPage)
        {

            if (currentPage != "ActivePlay") { previousPage = currentPage; }
            currentPage = "ActivePlay";

            IsPresented = false;
            Detail = new NavigationPage(playPage);
            App.MenuPage.ListViewMenu.SelectedItem = null;
        }

        public void NavigateToPremiumPage(PremiumPage premiumPage)
        {

            // Only a repeat visit to the premium page keeps previousPage unchanged.
            // NavigateFromMenu checks only for ActivePlay, so leaving the premium page through the
            // menu records PremiumPage as the previous page.
            if (currentPage != "PremiumPage") { previousPage = currentPage; }
            currentPage = "PremiumPage";

            IsPresented = false;
            Detail = new NavigationPage(premiumPage);
            App.MenuPage.ListViewMenu.SelectedItem = null;
        }

        /// <summary>
        /// Builds a fixed date axis for column charts. Label format, interval type and extra
        /// gridlines depend on stepSize. Any other stepSize keeps only the base settings set here.
        /// </summary>
        public DateTimeAxis ColumnDateAxis(DateTime from, DateTime to, Summary.enStepSize stepSize)
        {
            double minDate = DateTimeAxis.ToDouble(from);
            double maxDate = DateTimeAxis.ToDouble(to);
            if (minDate == maxDate) { maxDate += 1; }

            var dateAxis = new DateTimeAxis
            {
                IsZoomEnabled = false,
                IsPanEnabled = false,
                FontSize = 10,
                TickStyle = TickStyle.None,
                Angle = -25,
                TextColor = OxyColors.DarkGray,
                MaximumPadding = 0.03,
                MinimumPadding = 0.03,
                MinimumMajorStep = 1
            };

            // For yearly steps, a solid gridline is placed 15 days before each January 1st, so it
            // falls between the columns of adjacent years.
            if (stepSize == Summary.enStepSize.year)
            {
                dateAxis.MinimumPadding = 0.01;
                dateAxis.IntervalType = DateTimeIntervalType.Years;
                dateAxis.IntervalLength = 10;
                dateAxis.StringFormat = "yyyy";
                dateAxis.Angle = 0;
                List<DateTime> lst = new List<DateTime>();
                // The loop steps from the start date in whole years. Example: from the middle of
                // year Y to early in year Y+2, it visits only Y and Y+1, so the boundary before
                // Y+2 gets no line.
                for (DateTime d = from; d <= to; d = d.AddYears(1))
                {
                    // The line for the start year lies before Jan 1 of that year, which can be
                    // earlier than from itself.
                    lst.Add(new DateTime(d.Year, 1, 1).AddDays(-15));
                }

                IEnumerable<double> numbers = lst.Select(singleDateTime => DateTimeAxis.ToDouble(singleDateTime));
                dateAxis.ExtraGridlines = numbers.ToArray();
                dateAxis.ExtraGridlineThickness = 1;
                dateAxis.ExtraGridlineStyle = LineStyle.Solid;
                dateAxis.ExtraGridlineColor = OxyColors.Gray;
            }
            else if (stepSize == Summary.enStepSize.month)
            {
                dateAxis.MinimumPadding = 0.05;
                dateAxis.StringFormat = "MMM";
                dateAxis.IntervalType = DateTimeIntervalType.Months;
                dateAxis.IntervalLength = 10;
                dateAxis.Angle = 0;
            }
            else if (stepSize == Summary.enStepSize.week)
            {
                dateAxis.MinimumPadding = 0.05;
                dateAxis.StringFormat = "MMM";
                dateAxis.IntervalType = DateTimeIntervalType.Months;
                dateAxis.IntervalLength = 10;
                dateAxis.Angle = 0;

                List<DateTime> lst = new List<DateTime>();
                for (DateTime d = from; d <= to; d = d.AddMonths(1))
                {
                    // Each line is snapped to day 1 of its month, so the first line can fall
                    // before from.
                    lst.Add(new DateTime(d.Year, d.Month, 1));
                }

                IEnumerable<double> numbers = lst.Select(singleDateTime => DateTimeAxis.ToDouble(singleDateTime));
                dateAxis.ExtraGridlines = numbers.ToArray();
                dateAxis.ExtraGridlineThickness = 1;
                dateAxis.ExtraGridlineStyle = LineStyle.Solid;
                dateAxis.ExtraGridlineColor = OxyColors.Gray;
            }
            else if (stepSize == Summary.enStepSize.day)
            {
                dateAxis.MinimumPadding = 0.01;
                dateAxis.StringFormat = "dd";
                dateAxis.Angle = 0;
                dateAxis.IntervalLength = 10;

                dateAxis.FontSize = 8;
                List<DateTime> lst = new List<DateTime>();
                for (DateTime d = from; d <= to; d = d.AddMonths(1))
                {
                    lst.Add(new DateTime(d.Year, d.Month, 1));
                }

                IEnumerable<double> numbers = lst.Select(singleDateTime => DateTimeAxis.ToDouble(singleDateTime));
                dateAxis.ExtraGridlines = numbers.ToArray();
                dateAxis.ExtraGridlineThickness = 1;
                dateAxis.ExtraGridlineStyle = LineStyle.Dash;
                dateAxis.ExtraGridlineColor = OxyColors.Gray;
            }
            return dateAxis;
        }

        /// <summary>
        /// Makes a fixed horizontal numeric axis. When min equals max, max is raised by 1 so the
        /// axis still has a non-zero span.
        /// </summary>
        public LinearAxis LinearXAxis(double min, double max)
        {
            if (min == max) { max += 1; }
            // The absolute limits equal the visible limits, so the view cannot move past the data
            // range.
            return new LinearAxis()
            {
                IsZoomEnabled = false,
                IsPanEnabled = false,
                FontSize = 9,
                TickStyle = TickStyle.None,
                TextColor = OxyColors.DarkGray,
                AbsoluteMinimum = min,
                AbsoluteMaximum = max,
                Maximum = max,
                Minimum = min,
                Position = AxisPosition.Bottom
            }; ;
        }

        /// <summary>
        /// Makes a fixed value axis for column charts, with gridlines at about a quarter of the
        /// range.
        /// </summary>
        public LinearAxis ColumnYAxis(double largestYValue, double minYvalue = 0)
        {
            if (minYvalue == largestYValue) { largestYValue += 1; }

            return new LinearAxis()
            {
                IsZoomEnabled = false,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.LightGray,
                TickStyle = TickStyle.None,
                MajorStep = Math.Max(1, Math.Ceiling((largestYValue - minYvalue) / 4)),
                TextColor = OxyColors.DarkGray,
                FontSize = 9,
                AbsoluteMinimum = minYvalue,
                AbsoluteMaximum = largestYValue,
                Maximum = largestYValue,
                Minimum = minYvalue
            };
        }

        /// <summary>
        /// Each get returns a new category axis, so every chart owns its own instance. Series can
        /// reference it through the key "Axis".
        /// </summary>
        public CategoryAxis BarYAxis
        {
            get
            {
                return new CategoryAxis
                {
                    Position = AxisPosition.Left,
                    Key = "Axis",
                    IsPanEnabled = false,
                    IsZoomEnabled = false,
                    TickStyle = TickStyle.None,
                    MaximumPadding = 0,
                    MinimumPadding = 0,
                    GapWidth = 0.2,
                    TextColor = App.PlotTextColour
                }
                ;
            }
        }

        /// <summary>
        /// Hidden value axis for horizontal bar charts. A MaximumPadding of 0.5 adds half the range
        /// as room past the longest bar.
        /// </summary>
        public LinearAxis BarXAxis
        {
            get
            {
                return new LinearAxis { MaximumPadding = 0.5, Position = AxisPosition.Bottom, IsPanEnabled = false, IsZoomEnabled = false,
                    IsAxisVisible = false, TextColor = App.PlotTextColour };
            }
        }

        /// <summary>
        /// Plot model for bar charts, with no border and no legend. It takes the app-wide palette
        /// and text colour.
        /// </summary>
        public ViewResolvingPlotModel BarModel(string title = "", int titleSize = 11)
        {
            return new ViewResolvingPlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                PlotAreaBorderThickness = new OxyThickness(0),
                IsLegendVisible = false,
                Title = title,
                TitleFontSize = titleSize,
                TitlePadding = 0,
                DefaultColors = App.DefaultColourValues,
                TextColor = App.PlotTextColour
            };
        }

        /// <summary>
        /// Plot model for pies, with a small margin and the title placed 5 units above the plot.
        /// </summary>
        public ViewResolvingPlotModel PieModel(string title = "", int titleSize = 11)
        {
            return new ViewResolvingPlotModel
            {
                PlotMargins = new OxyThickness(3),
                Title = title,
                TitleFontSize = titleSize,
                TitlePadding = 5,
                TextColor = App.PlotTextColour
            };
        }

        /// <summary>
        /// Pie series that writes the percentage inside each slice at 70% of the radius. Index 2 in
        /// OxyPlot's label format is the percentage. Outside labels and leader ticks are turned
        /// off, and the first slice starts at the top (270 degrees).
        /// </summary>
        public PieSeries PieSeries(IList<PieSlice> slices)
        {
            return new PieSeries
            {
                Slices = slices,
                InsideLabelFormat = "{2:0}%",
                InsideLabelColor = OxyColors.White,
                InsideLabelPosition = 0.7,
                FontSize = 8,
                StartAngle = 270,
                OutsideLabelFormat = "",
                TickRadialLength = 0,
                TickDistance = 0,
                TickHorizontalLength = 0,
                Stroke = OxyColors.Transparent
            };
        }
    }
}
