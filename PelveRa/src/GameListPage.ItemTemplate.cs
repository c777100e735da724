/*
 * Builds, in code, the row view for the game list: a ViewCell around a four-column, three-row Grid
 * whose controls bind to properties of each row's data object. The nested GameItemTemplate holds a
 * page reference and forwards to the page's LoadDataTemplate, so a caller can get a parameterless
 * method tied to one page instance. Styles, colours and converters come through GetStaticResource,
 * which looks in the page's resources before the application's.
 */
using System;
using Xamarin.Forms;

namespace PelveRa
{
	public partial class GameListPage : ContentPage
	{
		/// <summary>
		/// Forwards to the page's LoadDataTemplate; root must be assigned before LoadDataTemplate
		/// is called, or the call fails with a null reference.
		/// </summary>
		private sealed class GameItemTemplate
		{
			internal GameListPage root;

			internal object LoadDataTemplate()
			{
				return root.LoadDataTemplate();
			}
		}

		/// <summary>
		/// Page resources win over application resources with the same key; the null check covers a
		/// page with no Resources dictionary, and a key missing from both ends in the application
		/// dictionary's indexer.
		/// </summary>
		private object GetStaticResource(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out object value))
			{
				return value;
			}
			return Application.Current.Resources[key];
		}

		private object LoadDataTemplate()
		{
            // Column 0 is a fixed 50 units for the thumbnail, column 1 takes the remaining width
            // for text, and columns 2 and 3 size to the entry and arrow; row 0 is a fixed 20 for
            // the title, row 1 stretches for the icon strip, row 2 sizes to the tags label.
            Grid itemGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(50, GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                },
                RowDefinitions = {
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                }
            };

            // Downloaded thumbnails are cached and reused for 14 days before being fetched again.
            UriImageSource thumbnailSource = new UriImageSource
            {
                CachingEnabled = true,
                CacheValidity = new TimeSpan(14, 0, 0, 0)
            };
            // OneTime bindings here and below read the value once when the row's binding context
            // is set, so later changes to these properties do not update the row.
            thumbnailSource.SetBinding(UriImageSource.UriProperty, new Binding("Thumbnail", BindingMode.OneTime));

            Image image = new Image
            {
                WidthRequest = 50,
                Margin = new Thickness(0, 5),
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Aspect = Aspect.AspectFit,
                Source = thumbnailSource
            };
            // Column defaults to 0, so the thumbnail fills rows 0 and 1 of the first column.
            Grid.SetRowSpan(image, 2);
            itemGrid.Children.Add(image);

            Label labelTitle = new Label
            {
                Style = (Style)GetStaticResource("listitemheader"),
                LineBreakMode = LineBreakMode.NoWrap,
            };
            // Row defaults to 0, placing the title in the fixed 20-unit row.
            Grid.SetColumn(labelTitle, 1);
            labelTitle.SetBinding(Label.TextProperty, new Binding("Title", BindingMode.OneTime));
            itemGrid.Children.Add(labelTitle);

            StackLayout stackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill,
            };
            Grid.SetRow(stackLayout, 1);
            Grid.SetColumn(stackLayout, 1);

            Image status = new Image
            {
                WidthRequest = 15,
                HeightRequest = 15
            };
            status.SetBinding(Image.SourceProperty, new Binding("StatusImage", BindingMode.OneTime));
            // Visibility comes from the same StatusImage value passed through the
            // StringNotEmptyConverter resource.
            status.SetBinding(Image.IsVisibleProperty, new Binding("StatusImage", BindingMode.OneTime, (IValueConverter)GetStaticResource("StringNotEmptyConverter")));
            stackLayout.Children.Add(status);

            Image gameType = new Image();
            gameType.SetBinding(Image.SourceProperty, new Binding("GameTypeImage", BindingMode.OneTime));
            gameType.SetBinding(Image.IsVisibleProperty, new Binding("GameTypeImage", BindingMode.OneTime, (IValueConverter)GetStaticResource("StringNotEmptyConverter")));
            gameType.WidthRequest = 15;
            gameType.HeightRequest = 15;

            stackLayout.Children.Add(gameType);

            // Fixed source with no binding, so this icon appears on every row regardless of the
            // item.
            Image isCoop = new Image
            {
                Source = "dice.png"
            };
            isCoop.WidthRequest = 15;
            isCoop.HeightRequest = 15;

            stackLayout.Children.Add(isCoop);

            Label labelPlays = new Label
            {
                Style = (Style)GetStaticResource("labelSmall"),
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
            // With PlayCount 3 the label shows "Plays: 3".
            labelPlays.SetBinding(Label.TextProperty, new Binding("PlayCount", BindingMode.OneTime, stringFormat: "Plays: {0}"));

            stackLayout.Children.Add(labelPlays);

            Image timerImage = new Image
            {
                Style = (Style)GetStaticResource("timer"),
                Margin = new Thickness(5, 0, 0, 0),
                HeightRequest = 15,
            };
            // OneWay, unlike most bindings here, so changes to AverageDurationString after the row
            // is built still reach both the timer icon and the duration label.
            timerImage.SetBinding(Image.IsVisibleProperty, new Binding("AverageDurationString", BindingMode.OneWay, (IValueConverter)GetStaticResource("StringNotEmptyConverter")));
            stackLayout.Children.Add(timerImage);

            Label labelAverageDuration = new Label
            {
                Style = (Style)GetStaticResource("labelSmall"),
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
            labelAverageDuration.SetBinding(Label.TextProperty, new Binding("AverageDurationString", BindingMode.OneWay));
            stackLayout.Children.Add(labelAverageDuration);

            itemGrid.Children.Add(stackLayout);

            // Spans all three rows of column 2 and sits at their bottom edge.
            Entry entry = new Entry
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Keyboard = Keyboard.Numeric,
                VerticalOptions = LayoutOptions.End,
                WidthRequest = 40
            };
            Grid.SetColumn(entry, 2);
            Grid.SetRowSpan(entry, 3);
            // Without a mode, IsVisible follows Selected one way, while Entry.Text defaults to
            // two-way, so typed text is written back to PickerVote.
            entry.SetBinding(VisualElement.IsVisibleProperty, new Binding("Selected"));
            entry.SetBinding(Entry.TextProperty, new Binding("PickerVote"));
            entry.Focused += Entry_Focused;
            itemGrid.Children.Add(entry);

            Label labelGameTags = new Label
            {
                Margin = new Thickness(15, 0, 0, 0),
                Padding = new Thickness(4, 2),
                Style = (Style)GetStaticResource("labelXSmall"),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = (Color)GetStaticResource("colorPrimary"),
                LineBreakMode = LineBreakMode.WordWrap,
            };
            Grid.SetColumn(labelGameTags, 1);
            Grid.SetRow(labelGameTags, 2);
            // Row 2 of column 1 sits under the icon strip.
            labelGameTags.SetBinding(Label.TextProperty, new Binding("GameTagString", BindingMode.OneTime));
            labelGameTags.SetBinding(Label.IsVisibleProperty, new Binding("GameTagString", BindingMode.OneTime, (IValueConverter)GetStaticResource("StringNotEmptyConverter")));
            itemGrid.Children.Add(labelGameTags);

            Image arrow = new Image
            {
                InputTransparent = true,
            };
            Grid.SetColumn(arrow, 3);
            Grid.SetRowSpan(arrow, 3);
            arrow.SetBinding(Image.SourceProperty, new Binding("ImgSource"));
            // Visibility reads ScreenType from the page itself (source: this), not from the row
            // item, with MultiSelect passed as the converter parameter.
            arrow.SetBinding(Image.IsVisibleProperty, new Binding("ScreenType", source: this, converter: (IValueConverter)GetStaticResource("EnumToBooleanConverter"), converterParameter: enscreenType.MultiSelect));
            // InputTransparent lets taps on the arrow go through to the cell beneath it.
            arrow.HorizontalOptions = LayoutOptions.EndAndExpand;
            arrow.HeightRequest = 25;
            itemGrid.Children.Add(arrow);

            // Each call builds a fresh set of controls, so no two rows share views.
            return new ViewCell { View = itemGrid };
		}
	}
}
