/*
 * Builds in code the row cell and group header used by the player stats table. Each row is an
 * eight-column grid bound to a PlayerGameStats item. Columns 2 to 7 get their widths from
 * converters fed by that item's ShowWinStats, HasPoints or ShowGroupBest flags, and each label in
 * those columns binds IsVisible to the same flag. Resource keys are resolved by FindResource,
 * which looks up the element tree before falling back to application resources.
 */
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
	public partial class PlayerStatsTable : ContentView
	{
		private object LoadItemTemplate ()
		{
			// Every call builds a fresh ViewCell with its own grid and labels.
			return CreateStatsRowCell();
		}

		private object LoadGroupHeaderTemplate ()
		{
			return new GroupHeaderTemplate { root = this, parentValues = new object[] { stackGroupStats, this } }.LoadDataTemplate();
		}

		private ViewCell CreateStatsRowCell ()
		{
			var grid = new Grid { Margin = new Thickness(0, 0, 5, 0) };

			grid.RowDefinitions.Add(new RowDefinition { Height = 30 });

			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)FindResource("summaryColWidth") });
			// The order of these definitions must match the column indices passed to
			// CreateStatLabel below, from 2 to 7; inserting a column shifts every later label.
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.ShowWinStats), "BoolToColWidthConverter", "summaryColWidthLarge"));
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.ShowWinStats), "BoolToColWidthConverter", "summaryColWidth"));
			// This is the only inverse column: the loss count shows when HasPoints is false, and
			// the average and overall-best columns show when it is true.
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.HasPoints), "InverseBoolToColWidthConverter", "summaryColWidth"));
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.HasPoints), "BoolToColWidthConverter", "summaryColWidth"));
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.ShowGroupBest), "BoolToColWidthConverter", "summaryColWidth"));
			grid.ColumnDefinitions.Add(CreateToggledColumn(nameof(PlayerGameStats.HasPoints), "BoolToColWidthConverter", "summaryColWidth"));

			var nameLabel = new Label
			{
				Margin = new Thickness(15, 5, 0, -3),
				Padding = new Thickness(0),
				LineBreakMode = LineBreakMode.TailTruncation
			};
			Grid.SetColumn(nameLabel, 0);
			nameLabel.SetBinding(Label.TextProperty, nameof(PlayerGameStats.StatName), BindingMode.OneWay);
			grid.Children.Add(nameLabel);

			grid.Children.Add(CreateStatLabel(1, nameof(PlayerGameStats.PlayCount)));

			var winPercentageLabel = CreateStatLabel(2, nameof(PlayerGameStats.WinPercentageString));
			winPercentageLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerGameStats.ShowWinStats), BindingMode.OneWay);
			grid.Children.Add(winPercentageLabel);

			var winCountLabel = CreateStatLabel(3, nameof(PlayerGameStats.WinCount));
			winCountLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerGameStats.ShowWinStats), BindingMode.OneWay);
			grid.Children.Add(winCountLabel);

			var lossCountLabel = CreateStatLabel(4, nameof(PlayerGameStats.LossCount));
			// Uses the inverse converter so the label's visibility follows the same flag as the
			// InverseBoolToColWidthConverter width of column 4.
			lossCountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(PlayerGameStats.HasPoints), BindingMode.OneWay, (IValueConverter)FindResource("InverseBooleanConverter")));
			grid.Children.Add(lossCountLabel);

			var averageLabel = CreateStatLabel(5, nameof(PlayerGameStats.Average));
			averageLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerGameStats.HasPoints), BindingMode.OneWay);
			grid.Children.Add(averageLabel);

			var bestLabel = CreateStatLabel(6, nameof(PlayerGameStats.Best));
			bestLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerGameStats.ShowGroupBest), BindingMode.OneWay);
			grid.Children.Add(bestLabel);

			var overallBestLabel = CreateStatLabel(7, nameof(PlayerGameStats.OverallBest));
			overallBestLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PlayerGameStats.HasPoints), BindingMode.OneWay);
			grid.Children.Add(overallBestLabel);

			var separator = new BoxView
			{
				Margin = new Thickness(0),
				HeightRequest = 1
			};
			Grid.SetRow(separator, 2);
			Grid.SetColumnSpan(separator, 8);
			grid.Children.Add(separator);

			// The cell height repeats the 30-unit row height set on the grid.
			return new ViewCell
			{
				Height = 30,
				View = grid
			};
		}

		private ColumnDefinition CreateToggledColumn (string path, string converterKey, string widthKey)
		{
			var column = new ColumnDefinition();
			// The width resource is passed as the converter parameter, so the converter receives
			// the flag value plus the column width to apply when the column is shown.
			column.SetBinding(ColumnDefinition.WidthProperty, new Binding(path, BindingMode.OneWay, (IValueConverter)FindResource(converterKey), FindResource(widthKey)));
			return column;
		}

		private static Label CreateStatLabel (int column, string path)
		{
			var label = new Label
			{
				Margin = new Thickness(0, 5, 0, -3),
				Padding = new Thickness(0),
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.NoWrap
			};
			Grid.SetColumn(label, column);
			// Unlike the visibility bindings, no mode is given, so the Text property's default
			// binding mode applies.
			label.SetBinding(Label.TextProperty, path);
			return label;
		}

		/// <summary>
		/// Walks from this control up through its Parent chain and returns the first match in any
		/// VisualElement's Resources, so nearer dictionaries override outer ones. If no ancestor
		/// has the key, it falls back to Application.Current resources, whose indexer throws for a
		/// missing key. It returns null when there is no current application.
		/// </summary>
		private object FindResource (string key)
		{
			Element element = this;
			while (element != null)
			{
				if (element is VisualElement visual && visual.Resources.TryGetValue(key, out var value))
					return value;
				element = element.Parent;
			}
			return Application.Current?.Resources[key];
		}
	}
}
