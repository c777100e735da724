/*
 * Builds the play-details view in code: a header with date, duration, share and sync controls,
 * then previous/next buttons. Below come optional expansion, location, comment, co-op and tag
 * panels, a score sheet with a loader over it, a legend, an ad banner and a group-stats heading.
 * Every text and visibility flag is bound by property name, so values come from whatever
 * BindingContext is set later. Until then the fallbacks ("Game Title", "No Location") show.
 */
using PelveRa.Controls.Ads;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa.Controls
{
	public partial class PlayStats : ContentView
	{
        /// <summary>
        /// Elements the rest of the class reaches after construction are kept in fields; the others
        /// stay locals.
        /// </summary>
        private StackLayout pnlPlayDetails;
        private Label lblGame;
        private ImageButton btnShare;
        private Button btnPrev;
        private Button btnNext;
        private StackLayout pnlExpansions;
        private StackLayout pnlLocation;
        private Label lblComments;
        private Image imgWin;
        private Image imgLose;
        private Label lblCoop;
        private FlexLayout pnlTags;
        private ScoreSheetControl scoreSheetControl;
        private ActivityIndicator loader;

        /// <summary>
        /// The resource dictionary indexer throws if the key is absent, so every key used here must
        /// exist in the application resources.
        /// </summary>
        private static object Resource(string key)
        {
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Style and converter lookups run here, so the application resources must already be
        /// loaded when the view is constructed.
        /// </summary>
        private void InitializeComponent()
        {
            var stringNotEmptyConverter = (IValueConverter)Resource("StringNotEmptyConverter");

            pnlPlayDetails = new StackLayout();

            lblGame = new Label
            {
                Margin = new Thickness(3, 3, 0, 0),
                Style = (Style)Resource("header")
            };
            lblGame.SetBinding(Label.TextProperty, new Binding("GameTitle") { FallbackValue = "Game Title" });
            pnlPlayDetails.Children.Add(lblGame);

            var pnlHeader = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            pnlHeader.Children.Add(new Image
            {
                Style = (Style)Resource("calendar"),
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 20,
                HeightRequest = 20
            });

            var lblDate = new Label
            {
                Style = (Style)Resource("labelLarge"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            lblDate.SetBinding(Label.TextProperty, "DateString");
            pnlHeader.Children.Add(lblDate);

            var imgTimer = new Image
            {
                Style = (Style)Resource("timer"),
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 18
            };
            imgTimer.SetBinding(VisualElement.IsVisibleProperty, new Binding("DurationDisplayString", converter: stringNotEmptyConverter));
            pnlHeader.Children.Add(imgTimer);

            var lblDuration = new Label
            {
                Style = (Style)Resource("labelLarge"),
                Margin = new Thickness(0, 5, 10, 5),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            lblDuration.SetBinding(Label.TextProperty, "DurationDisplayString");
            lblDuration.SetBinding(VisualElement.IsVisibleProperty, new Binding("DurationDisplayString", converter: stringNotEmptyConverter));
            pnlHeader.Children.Add(lblDuration);

            btnShare = new ImageButton
            {
                WidthRequest = 24,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(3, 0, 6, 0)
            };
            btnShare.SetOnAppTheme<ImageSource>(ImageButton.SourceProperty, "share.png", "share_dark.png");
            btnShare.Clicked += ShareClicked;
            pnlHeader.Children.Add(btnShare);

            var syncIndicator = new ActivityIndicator
            {
                HeightRequest = 24,
                WidthRequest = 24,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(3, 5),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            syncIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsSyncing");
            syncIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsSyncing");
            pnlHeader.Children.Add(syncIndicator);

            var btnSync = new ImageButton
            {
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(3, 5, 0, 5),
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 24
            };
            btnSync.SetBinding(ImageButton.SourceProperty, "SyncImage");
            btnSync.SetBinding(VisualElement.IsVisibleProperty, new Binding("SyncImage", converter: stringNotEmptyConverter));
            btnSync.Clicked += SyncClicked;
            pnlHeader.Children.Add(btnSync);

            var btnHelpSync = new ImageButton
            {
                Style = (Style)Resource("HelpButton"),
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalOptions = LayoutOptions.End
            };
            btnHelpSync.SetBinding(VisualElement.IsVisibleProperty, new Binding("SyncImage", converter: stringNotEmptyConverter));
            btnHelpSync.Clicked += HelpSync_Clicked;
            pnlHeader.Children.Add(btnHelpSync);

            pnlPlayDetails.Children.Add(pnlHeader);

            var pnlNavigation = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            btnPrev = new Button
            {
                WidthRequest = 30,
                HeightRequest = 30,
                Margin = new Thickness(3),
                Text = "<",
                Padding = new Thickness(0, -14, 0, 0),
                BackgroundColor = Color.LightGray,
                TextColor = Color.Black,
                FontSize = 40
            };
            btnPrev.Clicked += Prev_Clicked;
            pnlNavigation.Children.Add(btnPrev);

            pnlNavigation.Children.Add(new BoxView
            {
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            });

            btnNext = new Button
            {
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 30,
                HeightRequest = 30,
                Margin = new Thickness(3),
                Text = ">",
                Padding = new Thickness(0, -14, 0, 0),
                BackgroundColor = Color.LightGray,
                TextColor = Color.Black,
                FontSize = 40
            };
            btnNext.Clicked += Next_Clicked;
            pnlNavigation.Children.Add(btnNext);

            pnlPlayDetails.Children.Add(pnlNavigation);

            var lblIgnored = new Label
            {
                Text = "Incomplete/Ignored",
                Style = (Style)Resource("labelLarge"),
                Margin = new Thickness(0, -15, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };
            lblIgnored.SetBinding(VisualElement.IsVisibleProperty, "IgnoreWinStats");
            pnlPlayDetails.Children.Add(lblIgnored);

            pnlExpansions = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                MinimumHeightRequest = 50,
                Margin = new Thickness(5, 3)
            };
            pnlExpansions.SetBinding(VisualElement.IsVisibleProperty, new Binding("ExpansionsString", BindingMode.OneWay, stringNotEmptyConverter));
            pnlExpansions.Children.Add(new Image
            {
                Source = "dice5.png",
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 30,
                HeightRequest = 30
            });
            var lblExpansions = new Label
            {
                Style = (Style)Resource("labelXLarge"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                LineBreakMode = LineBreakMode.WordWrap
            };
            lblExpansions.SetBinding(Label.TextProperty, "ExpansionsString", BindingMode.OneWay);
            pnlExpansions.Children.Add(lblExpansions);
            pnlPlayDetails.Children.Add(pnlExpansions);

            pnlLocation = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5)
            };
            pnlLocation.Children.Add(new Image
            {
                Source = "location.png",
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 30,
                HeightRequest = 30
            });
            var lblLocation = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Resource("labelXLarge"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            lblLocation.SetBinding(Label.TextProperty, new Binding("LocationDisplayName", BindingMode.OneWay) { FallbackValue = "No Location" });
            pnlLocation.Children.Add(lblLocation);
            pnlPlayDetails.Children.Add(pnlLocation);

            var pnlComments = new StackLayout
            {
                Margin = new Thickness(5),
                VerticalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal
            };
            pnlComments.SetBinding(VisualElement.IsVisibleProperty, new Binding("Comments", converter: stringNotEmptyConverter));
            var imgComments = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 30
            };
            imgComments.SetOnAppTheme<ImageSource>(Image.SourceProperty, "comment.png", "comment_dark.png");
            pnlComments.Children.Add(imgComments);
            lblComments = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)Resource("labelLarge"),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start
            };
            lblComments.SetBinding(Label.TextProperty, "Comments", BindingMode.OneWay);
            pnlComments.Children.Add(lblComments);
            var btnCopy = new ImageButton
            {
                Style = (Style)Resource("copyButton"),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 25,
                WidthRequest = 25
            };
            btnCopy.Clicked += OnCopyClicked;
            pnlComments.Children.Add(btnCopy);
            pnlPlayDetails.Children.Add(pnlComments);

            var pnlCoop = new StackLayout
            {
                Margin = new Thickness(5),
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal
            };
            pnlCoop.SetBinding(VisualElement.IsVisibleProperty, "ShowCoopVicotry");
            imgWin = new Image
            {
                Source = "win.png",
                HeightRequest = 30
            };
            imgWin.SetBinding(VisualElement.IsVisibleProperty, "CoopVictory", BindingMode.OneWay);
            pnlCoop.Children.Add(imgWin);
            imgLose = new Image
            {
                Source = "silhouette.png",
                HeightRequest = 30
            };
            imgLose.SetBinding(VisualElement.IsVisibleProperty, new Binding("CoopVictory", BindingMode.OneWay, (IValueConverter)Resource("InverseBooleanConverter")));
            pnlCoop.Children.Add(imgLose);
            lblCoop = new Label
            {
                Text = "Co-op Victory",
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Resource("labelXLarge"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            pnlCoop.Children.Add(lblCoop);
            pnlPlayDetails.Children.Add(pnlCoop);

            pnlTags = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Direction = FlexDirection.Row,
                Margin = new Thickness(3, 3, 3, 0)
            };
            pnlTags.SetBinding(VisualElement.IsVisibleProperty, "HasTags");
            pnlTags.Children.Add(new Label
            {
                Text = "Tags: ",
                Margin = new Thickness(3),
                VerticalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(10, 0),
                HeightRequest = 25,
                VerticalOptions = LayoutOptions.End
            });
            pnlPlayDetails.Children.Add(pnlTags);

            var pnlScoreSheet = new Grid();
            scoreSheetControl = new ScoreSheetControl
            {
                Margin = new Thickness(10, 10, 3, 5),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            pnlScoreSheet.Children.Add(scoreSheetControl);
            loader = new ActivityIndicator
            {
                IsVisible = false
            };
            pnlScoreSheet.Children.Add(loader);
            pnlPlayDetails.Children.Add(pnlScoreSheet);

            var pnlLegend = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
            };
            AddLegendItem(pnlLegend, "SP.png", "Start Player");
            AddLegendItem(pnlLegend, "firstPlay.png", "First Play");
            AddLegendItem(pnlLegend, "PB.png", "Personal Best");
            AddLegendItem(pnlLegend, "GB.png", "Group Best");
            pnlPlayDetails.Children.Add(pnlLegend);

            var banner = new Banner
            {
                Margin = new Thickness(0, 5),
                AdUnitId = (string)Resource("adBanner")
            };
            banner.SetValue(Banner.AdSizeProperty, Banner.Sizes.SmartBanner);
            pnlPlayDetails.Children.Add(banner);

            pnlPlayDetails.Children.Add(new Label
            {
                Style = (Style)Resource("subheader"),
                Text = "Stats for this group",
                Margin = new Thickness(10, 0)
            });

            Content = pnlPlayDetails;
        }

        /// <summary>
        /// Each legend entry adds two children, an icon followed by its label, in that order.
        /// </summary>
        private static void AddLegendItem(StackLayout panel, string image, string text)
        {
            panel.Children.Add(new Image
            {
                Source = image,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 15,
                HeightRequest = 15
            });
            panel.Children.Add(new Label
            {
                Text = text,
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Resource("labelXSmall"),
                HorizontalOptions = LayoutOptions.End,
                LineBreakMode = LineBreakMode.NoWrap
            });
        }
    }
}
