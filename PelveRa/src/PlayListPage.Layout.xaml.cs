/*
 * Builds the plays page in code. An absolute layout holds a stack made of a search bar, a hidden
 * filter panel and a grouped play list. A floating start-play button and its label are laid over
 * that stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        List<string> _selectedPlays;

        SearchBar searchBar;
        ImageButton expandImg;
        StackLayout pnlFilters;
        Label txtPlayerFilter;
        ListView listView;
        ImageButton playButton;
        Label playButtonText;

        public string CurrentGame { get; set; }

        private List<Play> Elements { get; set; }

        private void InitializeComponent()
        {
            Title = "Plays";

            var root = new AbsoluteLayout();

            var mainStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            AbsoluteLayout.SetLayoutBounds(mainStack, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainStack, AbsoluteLayoutFlags.All);

            // search bar and filter toggle
            var searchStack = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["colorPrimaryDark"],
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, -6)
            };

            var searchGrid = new Grid { HeightRequest = 40 };
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            searchBar = new SearchBar
            {
                Placeholder = "Search...",
                WidthRequest = 2000
            };
            searchBar.TextChanged += SearchBar_TextChanged;
            searchBar.SetBinding(VisualElement.IsVisibleProperty, "NotEmpty");
            searchGrid.Children.Add(searchBar);

            expandImg = new ImageButton
            {
                Source = "expand.png",
                Aspect = Aspect.AspectFit,
                WidthRequest = 30,
                Margin = new Thickness(0, 0, 5, 0),
                BackgroundColor = Color.Transparent
            };
            Grid.SetColumn(expandImg, 1);
            expandImg.Clicked += Filter_Clicked;
            expandImg.SetBinding(VisualElement.IsVisibleProperty, "NotEmpty");
            searchGrid.Children.Add(expandImg);

            searchStack.Children.Add(searchGrid);
            mainStack.Children.Add(searchStack);

            // filter panel
            pnlFilters = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                IsVisible = false,
                BackgroundColor = (Color)Application.Current.Resources["colorPrimaryDark"]
            };

            var filterStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 10, 10, 0)
            };
            CompressedLayout.SetIsHeadless(filterStack, true);

            var playerFilterButton = new ImageButton
            {
                Source = "Icon_m_outline.png",
                Margin = new Thickness(5),
                BackgroundColor = Color.Transparent,
                HeightRequest = 24
            };
            playerFilterButton.Clicked += PlayerFilter_Clicked;
            filterStack.Children.Add(playerFilterButton);

            txtPlayerFilter = new Label
            {
                TextColor = Color.White,
                FontSize = 10,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(-3, 3, 5, 3)
            };
            var playerFilterTap = new TapGestureRecognizer();
            playerFilterTap.Tapped += PlayerFilter_Clicked;
            txtPlayerFilter.GestureRecognizers.Add(playerFilterTap);
            filterStack.Children.Add(txtPlayerFilter);

            var notSyncedCheck = new CheckBox { Margin = new Thickness(0) };
            notSyncedCheck.SetBinding(CheckBox.IsCheckedProperty, "NotSynced");
            filterStack.Children.Add(notSyncedCheck);

            filterStack.Children.Add(new Image
            {
                Source = "syncRed.png",
                Margin = new Thickness(-8, 0, 0, 0),
                WidthRequest = 16,
                HeightRequest = 16
            });

            filterStack.Children.Add(new Label
            {
                Text = "Not Synced to BGG",
                Margin = new Thickness(-3, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["labelXSmall"],
                TextColor = Color.White,
                LineBreakMode = LineBreakMode.NoWrap
            });

            var hasExpansionCheck = new CheckBox { Margin = new Thickness(0) };
            hasExpansionCheck.SetBinding(CheckBox.IsCheckedProperty, "HasExpansion");
            filterStack.Children.Add(hasExpansionCheck);

            filterStack.Children.Add(new Image
            {
                Source = "dice5.png",
                Margin = new Thickness(-8, 0, 0, 0),
                WidthRequest = 16,
                HeightRequest = 16
            });

            filterStack.Children.Add(new Label
            {
                Text = "Has Expansions",
                Margin = new Thickness(-3, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["labelXSmall"],
                TextColor = Color.White,
                LineBreakMode = LineBreakMode.NoWrap
            });

            pnlFilters.Children.Add(filterStack);
            mainStack.Children.Add(pnlFilters);

            // list of plays
            listView = new ListView(ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                HasUnevenRows = true,
                IsPullToRefreshEnabled = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5, 0),
                SelectionMode = ListViewSelectionMode.None,
                IsGroupingEnabled = true
            };
            listView.ItemTapped += listView_ItemTapped;
            listView.Scrolled += listView_Scrolled;

            var legendStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 5, 10, 0)
            };

            legendStack.Children.Add(new Label
            {
                Text = "Winner",
                TextColor = (Color)Application.Current.Resources["linkBlue"],
                Margin = new Thickness(3, 4, 0, 0),
                Style = (Style)Application.Current.Resources["labelXSmall"],
                HorizontalOptions = LayoutOptions.EndAndExpand,
                LineBreakMode = LineBreakMode.NoWrap
            });

            legendStack.Children.Add(new Label
            {
                Text = "Start Player",
                TextDecorations = TextDecorations.Underline,
                Margin = new Thickness(3, 4, 0, 0),
                Style = (Style)Application.Current.Resources["labelXSmall"]
            });

            legendStack.Children.Add(new Label
            {
                Text = "Incomplete",
                TextDecorations = TextDecorations.Strikethrough,
                Margin = new Thickness(3, 4, 0, 0),
                Style = (Style)Application.Current.Resources["labelXSmall"],
                LineBreakMode = LineBreakMode.NoWrap
            });

            var syncedImage = new Image
            {
                Source = "syncGreen.png",
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 15
            };
            syncedImage.SetBinding(VisualElement.IsVisibleProperty, "ShowSyncStatus");
            legendStack.Children.Add(syncedImage);

            var syncedLabel = new Label
            {
                Text = "Synced to BGG",
                Style = (Style)Application.Current.Resources["labelXSmall"],
                Margin = new Thickness(-5, 4, 0, 0)
            };
            syncedLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowSyncStatus");
            legendStack.Children.Add(syncedLabel);

            var notSyncedImage = new Image
            {
                Source = "syncRed.png",
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 15
            };
            notSyncedImage.SetBinding(VisualElement.IsVisibleProperty, "ShowSyncStatus");
            legendStack.Children.Add(notSyncedImage);

            var notSyncedLabel = new Label
            {
                Text = "Not Synced to BGG",
                Style = (Style)Application.Current.Resources["labelXSmall"],
                Margin = new Thickness(-5, 4, 10, 0)
            };
            notSyncedLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowSyncStatus");
            legendStack.Children.Add(notSyncedLabel);

            listView.Header = legendStack;
            listView.ItemTemplate = new DataTemplate(LoadItemTemplate);
            listView.GroupHeaderTemplate = new DataTemplate(LoadGroupHeaderTemplate);
            listView.Footer = new StackLayout { HeightRequest = 75 };

            mainStack.Children.Add(listView);
            root.Children.Add(mainStack);

            // floating button
            playButton = new ImageButton
            {
                Source = "playBlank.png",
                Style = (Style)Application.Current.Resources["AddNewButton"]
            };
            playButton.Clicked += NewPlayClicked;
            root.Children.Add(playButton);

            playButtonText = new Label
            {
                Text = "Start Play...",
                Style = (Style)Application.Current.Resources["AddNewLabel"]
            };
            root.Children.Add(playButtonText);

            Content = root;
        }
    }
}
