/*
 * Builds the game list page in code: a search row, a filter strip, a multi-select bar and a list,
 * with a floating add button layered over them.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class GameListPage : ContentPage
    {
        private GameListPage page;
        private SearchBar searchBar;
        private ImageButton expandImg;
        private StackLayout pnlFilters;
        private StackLayout pnlPickerList;
        private ListView listView;
        private ImageButton addButton;
        private Label addButtonText;

        /// <summary>
        /// Which controls show depends on the binding context's NotEmpty, ScreenType and ShowStatus
        /// values, so it must expose those properties.
        /// </summary>
        private void InitializeComponent()
        {
            page = this;
            Title = "Games";

            var rootLayout = new AbsoluteLayout();

            var mainLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill
            };
            AbsoluteLayout.SetLayoutBounds(mainLayout, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainLayout, AbsoluteLayoutFlags.All);

            // Search bar with sort and filter buttons
            var searchPanel = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["colorPrimaryDark"],
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, -6)
            };

            var searchGrid = new Grid { HeightRequest = 40 };
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            searchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            searchBar = new SearchBar
            {
                Placeholder = "Search...",
                WidthRequest = 2000
            };
            searchBar.TextChanged += SearchBar_TextChanged;
            searchBar.SetBinding(VisualElement.IsVisibleProperty, "NotEmpty");
            searchGrid.Children.Add(searchBar);

            var sortButton = new ImageButton
            {
                Source = "baseline_sort_white_18dp.png",
                HeightRequest = 25,
                WidthRequest = 25,
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.Transparent
            };
            Grid.SetColumn(sortButton, 1);
            sortButton.Clicked += Sort_Clicked;
            sortButton.SetBinding(VisualElement.IsVisibleProperty, "NotEmpty");
            searchGrid.Children.Add(sortButton);

            expandImg = new ImageButton
            {
                Source = "expand.png",
                Aspect = Aspect.AspectFit,
                WidthRequest = 35,
                Margin = new Thickness(0, 0, 5, 0),
                BackgroundColor = Color.Transparent
            };
            Grid.SetColumn(expandImg, 2);
            expandImg.Clicked += Filter_Clicked;
            expandImg.SetBinding(VisualElement.IsVisibleProperty, "NotEmpty");
            searchGrid.Children.Add(expandImg);

            searchPanel.Children.Add(searchGrid);
            mainLayout.Children.Add(searchPanel);

            // Filter panel
            pnlFilters = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                IsVisible = false,
                BackgroundColor = (Color)Application.Current.Resources["colorPrimaryDark"],
                HeightRequest = 40
            };

            pnlFilters.Children.Add(new Image
            {
                Source = "filter.png",
                Margin = new Thickness(5, 0, -3, 0),
                HeightRequest = 24,
                WidthRequest = 24
            });

            var typeFilterButton = new Button { Background = new SolidColorBrush(Color.Transparent) };
            typeFilterButton.SetBinding(Button.TextProperty, "TypeFilterLabel");
            typeFilterButton.Clicked += GameTypeFilter_Clicked;
            pnlFilters.Children.Add(typeFilterButton);

            var bggFilterButton = new Button { Background = new SolidColorBrush(Color.Transparent) };
            bggFilterButton.SetBinding(Button.TextProperty, "BGGFilterLabel");
            bggFilterButton.Clicked += BGGStatusFilter_Clicked;
            pnlFilters.Children.Add(bggFilterButton);

            var tagFilterButton = new Button { Background = new SolidColorBrush(Color.Transparent) };
            tagFilterButton.SetBinding(Button.TextProperty, "TagFilterLabel");
            tagFilterButton.Clicked += TagFilter_Clicked;
            pnlFilters.Children.Add(tagFilterButton);

            mainLayout.Children.Add(pnlFilters);

            // Multi-select panel
            var enumToBooleanConverter = (IValueConverter)Application.Current.Resources["EnumToBooleanConverter"];

            pnlPickerList = new StackLayout { Orientation = StackOrientation.Horizontal };
            pnlPickerList.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("ScreenType", converter: enumToBooleanConverter, converterParameter: enscreenType.MultiSelect));

            var savePlayListButton = new Button
            {
                Text = "Save Play List",
                Style = (Style)Application.Current.Resources["buttonSlim"],
                WidthRequest = 120,
                Margin = new Thickness(5)
            };
            savePlayListButton.Clicked += SavePlayList_Clicked;
            pnlPickerList.Children.Add(savePlayListButton);

            var toggleAllLabel = new Label
            {
                Text = "Toggle All",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(5)
            };
            var toggleAllLabelTap = new TapGestureRecognizer();
            toggleAllLabelTap.Tapped += ToggleAll_Tapped;
            toggleAllLabel.GestureRecognizers.Add(toggleAllLabelTap);
            pnlPickerList.Children.Add(toggleAllLabel);

            var toggleAllImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 25,
                Margin = new Thickness(3)
            };
            toggleAllImage.SetBinding(Image.SourceProperty, "ImgSource");
            var toggleAllImageTap = new TapGestureRecognizer();
            toggleAllImageTap.Tapped += ToggleAll_Tapped;
            toggleAllImage.GestureRecognizers.Add(toggleAllImageTap);
            pnlPickerList.Children.Add(toggleAllImage);

            mainLayout.Children.Add(pnlPickerList);

            // Games list
            listView = new ListView(ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                HasUnevenRows = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsPullToRefreshEnabled = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Margin = new Thickness(5, 0),
                SelectionMode = ListViewSelectionMode.None
            };
            AutomationProperties.SetIsInAccessibleTree(listView, true);
            AutomationProperties.SetName(listView, "Games List");
            listView.ItemTapped += listView_ItemTapped;
            listView.Scrolled += listView_Scrolled;

            var labelXSmall = (Style)Application.Current.Resources["labelXSmall"];

            var headerGrid = new Grid();
            headerGrid.RowDefinitions.Add(new RowDefinition());
            headerGrid.RowDefinitions.Add(new RowDefinition());

            var legendPanel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(10, 5, 10, 0)
            };

            var noStatusImage = new Image { HeightRequest = 15 };
            noStatusImage.SetOnAppTheme<ImageSource>(Image.SourceProperty, "nostatus.png", "nostatus_dark.png");
            noStatusImage.SetBinding(VisualElement.IsVisibleProperty, "ShowStatus");
            legendPanel.Children.Add(noStatusImage);

            var noStatusLabel = new Label
            {
                Text = "Not in BGG Collection",
                VerticalTextAlignment = TextAlignment.Center,
                Style = labelXSmall,
                LineBreakMode = LineBreakMode.NoWrap
            };
            noStatusLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowStatus");
            legendPanel.Children.Add(noStatusLabel);

            legendPanel.Children.Add(new Image { Source = "owned.png", HeightRequest = 15 });
            legendPanel.Children.Add(new Label
            {
                Text = "Owned",
                VerticalTextAlignment = TextAlignment.Center,
                Style = labelXSmall,
                LineBreakMode = LineBreakMode.NoWrap
            });

            legendPanel.Children.Add(new Image { Source = "unowned.png", HeightRequest = 15 });
            legendPanel.Children.Add(new Label
            {
                Text = "Not Owned",
                VerticalTextAlignment = TextAlignment.Center,
                Style = labelXSmall,
                Margin = new Thickness(0, 0, 10, 0),
                LineBreakMode = LineBreakMode.NoWrap
            });

            headerGrid.Children.Add(legendPanel);

            var voteLabel = new Label
            {
                Text = "Vote",
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 41, 0)
            };
            Grid.SetRow(voteLabel, 1);
            voteLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("ScreenType", converter: enumToBooleanConverter, converterParameter: enscreenType.MultiSelect));
            headerGrid.Children.Add(voteLabel);

            listView.Header = headerGrid;
            listView.ItemTemplate = new DataTemplate(new GameItemTemplate { root = this }.LoadDataTemplate);
            listView.Footer = new StackLayout { HeightRequest = 75 };

            mainLayout.Children.Add(listView);
            rootLayout.Children.Add(mainLayout);

            // Add button
            addButton = new ImageButton
            {
                Source = "addBlank.png",
                Style = (Style)Application.Current.Resources["AddNewButton"]
            };
            addButton.Clicked += OnItemAdded;
            rootLayout.Children.Add(addButton);

            addButtonText = new Label
            {
                Text = "New Game",
                Style = (Style)Application.Current.Resources["AddNewLabel"]
            };
            AutomationProperties.SetIsInAccessibleTree(addButtonText, true);
            AutomationProperties.SetName(addButtonText, "Add New Game");
            rootLayout.Children.Add(addButtonText);

            Content = rootLayout;
        }
    }
}
