/*
 * Builds the player statistics table's visual tree in code. The tree is a hidden "no plays" label,
 * then a list whose scrolling header holds the play and player counts, a victories chart with a
 * loading spinner, the view and combine options, and a row of tappable column headers.
 * InitializeComponent creates each control and keeps the ones other parts of the class use in
 * fields. It also wires taps, clicks and checkbox changes to handlers kept elsewhere in the
 * partial class. Many visibilities and column widths are bound to binding-context properties such
 * as ShowChildren, HasChildren, ShowRoles, ShowWinStats, HasPoints and ShowGroupBest, so the
 * layout reshapes as that context changes. Every named style, converter, color and size is read
 * from the application's resources during construction, so they must be registered before
 * InitializeComponent runs.
 */
using System;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using PelveRa.Controls.Charts;
using Xamarin.Essentials;

namespace PelveRa.Controls
{
    public partial class PlayerStatsTable : ContentView
    {
        /// <summary>
        /// Holds a reference to this same control, set at the start of InitializeComponent.
        /// </summary>
        private PlayerStatsTable page;
        private Label lblNoPlays;
        private ListView stackGroupStats;
        /// <summary>
        /// Internal rather than private, so code elsewhere in the assembly can reach the PlayStats
        /// panel.
        /// </summary>
        internal PlayStats playStatsControl;
        private Label lblGroupPlays;
        private Label lblGroupPlayers;
        private PlotView chartPlayerVictories;
        private Legend legendPlayerVictories;
        private Label lblHighScore;
        private ActivityIndicator chartLoader;
        private Button btnViewBy;
        private Image playCountHeader;
        private Image winPctHeader;
        private Image winCountHeader;
        private Image loseCountHeader;
        private Image avgHeader;
        private Image GBHeader;
        private Image PBHeader;

        /// <summary>
        /// Looks a key up in the application-wide resource dictionary and casts the result. If the
        /// stored value is not a T, the cast throws, so each key must hold the type its caller asks
        /// for.
        /// </summary>
        private static T FromResources<T> (string key)
        {
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// Makes a column whose width follows the named binding-context property. The resource
        /// converter turns the bound value into a width, and the resource under parameterKey is
        /// passed to it as the converter parameter. The binding is one-way, so the context drives
        /// the width and is never written back.
        /// </summary>
        private static ColumnDefinition CreateBoundColumn (string path, string converterKey, string parameterKey)
        {
            var column = new ColumnDefinition ();
            column.SetBinding (ColumnDefinition.WidthProperty,
                new Binding (path, BindingMode.OneWay, FromResources<IValueConverter> (converterKey), FromResources<object> (parameterKey)));
            return column;
        }

        /// <summary>
        /// Makes a 25 by 25 header icon, centered in the given grid column, that calls the handler
        /// when tapped. A null source leaves Source unset, so a Style applied afterwards can still
        /// provide the image; avgHeader relies on this.
        /// </summary>
        private static Image CreateHeaderImage (int column, string source, EventHandler tapped)
        {
            var image = new Image ();
            Grid.SetColumn (image, column);
            if (source != null)
                image.Source = source;
            image.Margin = new Thickness (0);
            image.HorizontalOptions = LayoutOptions.Center;
            image.HeightRequest = 25;
            image.WidthRequest = 25;
            var tap = new TapGestureRecognizer ();
            tap.Tapped += tapped;
            image.GestureRecognizers.Add (tap);
            return image;
        }

        private void InitializeComponent ()
        {
            page = this;

            var mainStack = new StackLayout ();

            lblNoPlays = new Label
            {
                IsVisible = false,
                Style = FromResources<Style> ("labelLarge"),
                Margin = new Thickness (5),
                Text = "There are currently no plays between this group of players"
            };
            mainStack.Children.Add (lblNoPlays);

            // Starts hidden, with fixed 30-unit rows and selection turned off, so taps reach the
            // code only through ItemTapped.
            stackGroupStats = new ListView (ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                HasUnevenRows = false,
                RowHeight = 30,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness (10, 0),
                IsVisible = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                SelectionMode = ListViewSelectionMode.None
            };
            // ShowChildren switches the same list between flat rows and grouped rows drawn with
            // the group header template.
            stackGroupStats.SetBinding (ListView.IsGroupingEnabledProperty, "ShowChildren");
            stackGroupStats.ItemTapped += stackGroupStats_ItemTapped;

            var headerStack = new StackLayout { Margin = new Thickness (0, 0, 5, 0) };

            playStatsControl = new PlayStats { IsVisible = false };
            headerStack.Children.Add (playStatsControl);

            var summaryRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            var countsStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            var playsRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            playsRow.Children.Add (new Image
            {
                Margin = new Thickness (1),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Source = "dice.png",
                HeightRequest = 25
            });
            lblGroupPlays = new Label { HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center };
            playsRow.Children.Add (lblGroupPlays);
            countsStack.Children.Add (playsRow);

            var playersRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            playersRow.Children.Add (new Image
            {
                Margin = new Thickness (1),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Source = "Icon_m_outline.png",
                HeightRequest = 25
            });
            lblGroupPlayers = new Label { HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center };
            playersRow.Children.Add (lblGroupPlayers);
            countsStack.Children.Add (playersRow);

            summaryRow.Children.Add (countsStack);

            // The chart stack and the loader are both added to this grid without row or column
            // settings, so they share one cell and the spinner draws over the chart area.
            var chartGrid = new Grid { HorizontalOptions = LayoutOptions.EndAndExpand, Margin = new Thickness (10, 0) };

            var chartStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            var chartTap = new TapGestureRecognizer ();
            chartTap.Tapped += chart_Tapped;
            chartStack.GestureRecognizers.Add (chartTap);
            // The plot ignores input so that touches fall through to the enclosing stack's tap
            // recognizer and reach chart_Tapped.
            chartPlayerVictories = new PlotView { InputTransparent = true };
            chartStack.Children.Add (chartPlayerVictories);
            legendPlayerVictories = new Legend { IsVisible = false };
            chartStack.Children.Add (legendPlayerVictories);
            lblHighScore = new Label
            {
                TextColor = FromResources<Color> ("linkBlue"),
                FontSize = 32,
                VerticalTextAlignment = TextAlignment.Center
            };
            chartStack.Children.Add (lblHighScore);
            chartGrid.Children.Add (chartStack);

            // Created already running, so the spinner shows from the moment the control appears.
            chartLoader = new ActivityIndicator { IsRunning = true, HeightRequest = 50 };
            chartGrid.Children.Add (chartLoader);

            summaryRow.Children.Add (chartGrid);
            headerStack.Children.Add (summaryRow);

            var optionsStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            // The options row, holding the view-by button and the role options, shows only while
            // the context reports HasChildren.
            optionsStack.SetBinding (VisualElement.IsVisibleProperty, "HasChildren");

            btnViewBy = new Button
            {
                Padding = new Thickness (-5),
                HeightRequest = 35,
                WidthRequest = 120,
                Text = "View By: Players",
                VerticalOptions = LayoutOptions.Center
            };
            btnViewBy.Clicked += btnViewBy_Clicked;
            optionsStack.Children.Add (btnViewBy);

            var lblCombineRoles = new Label { VerticalTextAlignment = TextAlignment.Center, Text = "Combine Multi-Roles" };
            // The label and the checkbox below share the ShowRoles binding, so they appear and
            // disappear together.
            lblCombineRoles.SetBinding (VisualElement.IsVisibleProperty, "ShowRoles");
            optionsStack.Children.Add (lblCombineRoles);

            var chkCombineRoles = new CheckBox ();
            chkCombineRoles.CheckedChanged += combineRoles_CheckChanged;
            chkCombineRoles.SetBinding (VisualElement.IsVisibleProperty, "ShowRoles");
            optionsStack.Children.Add (chkCombineRoles);

            headerStack.Children.Add (optionsStack);

            // Header grid with one row and eight columns. Column 0 keeps the default star width
            // and takes the name. Column 1 has a fixed width for play count. Columns 2 to 7 get
            // bound widths that follow the same properties as the matching icons' IsVisible
            // bindings, so each column's width and its icon switch together.
            var columnHeaders = new Grid { Margin = new Thickness (0) };
            columnHeaders.RowDefinitions.Add (new RowDefinition { Height = FromResources<GridLength> ("summaryRowHeight") });
            columnHeaders.ColumnDefinitions.Add (new ColumnDefinition ());
            columnHeaders.ColumnDefinitions.Add (new ColumnDefinition { Width = FromResources<GridLength> ("summaryColWidth") });
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("ShowWinStats", "BoolToColWidthConverter", "summaryColWidthLarge"));
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("ShowWinStats", "BoolToColWidthConverter", "summaryColWidth"));
            // Column 4 uses the inverse converter on HasPoints, while columns 5 and 7 use the
            // plain one. For example, with HasPoints true, column 4 is sized through the inverse
            // converter and its icon is hidden. Meanwhile the average and PB columns are sized
            // through the plain converter and their icons show.
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("HasPoints", "InverseBoolToColWidthConverter", "summaryColWidth"));
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("HasPoints", "BoolToColWidthConverter", "summaryColWidth"));
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("ShowGroupBest", "BoolToColWidthConverter", "summaryColWidth"));
            columnHeaders.ColumnDefinitions.Add (CreateBoundColumn ("HasPoints", "BoolToColWidthConverter", "summaryColWidth"));

            // A one-unit line along the bottom of the header row. It spans all eight columns, so
            // it underlines every header.
            var separator = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.End };
            Grid.SetColumnSpan (separator, 8);
            columnHeaders.Children.Add (separator);

            var nameHeader = new Label
            {
                Text = "Name",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness (10, 0, 0, 0)
            };
            // The name header is a text label, not an icon, so it gets its own tap recognizer
            // instead of going through CreateHeaderImage.
            Grid.SetColumn (nameHeader, 0);
            var nameTap = new TapGestureRecognizer ();
            nameTap.Tapped += PlayerNameHeaderClicked;
            nameHeader.GestureRecognizers.Add (nameTap);
            columnHeaders.Children.Add (nameHeader);

            playCountHeader = CreateHeaderImage (1, "dice.png", PlayCountHeaderClicked);
            columnHeaders.Children.Add (playCountHeader);

            winPctHeader = CreateHeaderImage (2, "winpct.png", WinPctHeaderClicked);
            winPctHeader.SetBinding (VisualElement.IsVisibleProperty, new Binding ("ShowWinStats", BindingMode.OneWay));
            columnHeaders.Children.Add (winPctHeader);

            winCountHeader = CreateHeaderImage (3, "win.png", WinCountHeaderClicked);
            winCountHeader.SetBinding (VisualElement.IsVisibleProperty, new Binding ("ShowWinStats", BindingMode.OneWay));
            columnHeaders.Children.Add (winCountHeader);

            loseCountHeader = CreateHeaderImage (4, "silhouette.png", LoseCountHeaderClicked);
            // Hidden when HasPoints is true, through the inverse converter, mirroring the inverse
            // width converter on column 4.
            loseCountHeader.SetBinding (VisualElement.IsVisibleProperty,
                new Binding ("HasPoints", BindingMode.OneWay, FromResources<IValueConverter> ("InverseBooleanConverter")));
            columnHeaders.Children.Add (loseCountHeader);

            // Created with a null source, so the "average" style applied next can supply the
            // image.
            avgHeader = CreateHeaderImage (5, null, AvgHeaderClicked);
            avgHeader.Style = FromResources<Style> ("average");
            avgHeader.SetBinding (VisualElement.IsVisibleProperty, new Binding ("HasPoints", BindingMode.OneWay));
            columnHeaders.Children.Add (avgHeader);

            GBHeader = CreateHeaderImage (6, "GB.png", GBHeaderClicked);
            GBHeader.SetBinding (VisualElement.IsVisibleProperty, new Binding ("ShowGroupBest", BindingMode.OneWay));
            columnHeaders.Children.Add (GBHeader);

            PBHeader = CreateHeaderImage (7, "PB.png", PBHeaderClicked);
            PBHeader.SetBinding (VisualElement.IsVisibleProperty, new Binding ("HasPoints", BindingMode.OneWay));
            columnHeaders.Children.Add (PBHeader);

            headerStack.Children.Add (columnHeaders);

            // The whole header stack goes into the ListView header, so counts, chart, options and
            // column titles scroll with the rows. Group header cells and row cells come from the
            // factory methods LoadGroupHeaderTemplate and LoadItemTemplate.
            stackGroupStats.Header = headerStack;
            stackGroupStats.GroupHeaderTemplate = new DataTemplate (LoadGroupHeaderTemplate);
            stackGroupStats.ItemTemplate = new DataTemplate (LoadItemTemplate);
            // An empty 75-unit grid as the footer leaves blank space below the last row.
            stackGroupStats.Footer = new Grid { HeightRequest = 75 };

            mainStack.Children.Add (stackGroupStats);

            // The content is assigned only after the full tree is built and wired.
            Content = mainStack;
        }
    }
}
