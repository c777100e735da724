using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot.Xamarin.Forms;
using PelveRa.Controls.Charts;
using System.Runtime.CompilerServices;

namespace PelveRa.Controls
{
	public partial class PlayerStatsTable : ContentView
	{
		private sealed partial class GroupHeaderTemplate
		{
			internal PlayerStatsTable root;
			internal object[] parentValues;

			internal object LoadDataTemplate()
			{
				ViewCell viewCell = new ViewCell();
				Grid grid = new Grid();
				TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
				RowDefinition rowDefinition = new RowDefinition();

				viewCell.Height = 30.0;
				grid.SetValue(Grid.RowSpacingProperty, 3.0);
				grid.SetValue(View.MarginProperty, new Thickness(0.0, 0.0, 5.0, 3.0));

				// The handler is wired on the grid rather than the cell, so taps anywhere in the
				// row, including hidden-column gaps, reach it.
				tapGestureRecognizer.Tapped += root.PlayerRow_Tapped;
				// The "." path passes the whole row's binding context as the parameter, so the tap
				// handler receives the tapped player's stats object rather than a single field.
				tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				grid.GestureRecognizers.Add(tapGestureRecognizer);

				// This matches viewCell.Height (30). A taller row would be clipped by the fixed
				// cell height.
				rowDefinition.Height = new GridLength(30.0);
				grid.RowDefinitions.Add(rowDefinition);

				// With no width set, this column is star-sized and takes whatever the fixed-width
				// columns leave, so the stat name wraps rather than pushing the numbers off
				// screen.
				ColumnDefinition columnDefinition = new ColumnDefinition();
				grid.ColumnDefinitions.Add(columnDefinition);

				ColumnDefinition columnDefinition2 = new ColumnDefinition();
				// The column order here is fixed: labels below use Grid.Column 0 to 7 in this same
				// order (name, plays, win %, wins, losses, average, best, overall best). Inserting
				// a column shifts every later index.
				columnDefinition2.Width = (GridLength)FindResource("summaryColWidth");
				grid.ColumnDefinitions.Add(columnDefinition2);

				ColumnDefinition columnDefinition3 = new ColumnDefinition();
				// The converter gets the shown width as its parameter. This column uses the large
				// width because it holds the percentage string, which is the widest value.
				columnDefinition3.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowWinStats", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidthLarge")));
				grid.ColumnDefinitions.Add(columnDefinition3);

				ColumnDefinition columnDefinition4 = new ColumnDefinition();
				columnDefinition4.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowWinStats", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(columnDefinition4);

				ColumnDefinition columnDefinition5 = new ColumnDefinition();
				// This uses the inverse of HasPoints, so the losses column appears only for games
				// without points. The average, best and overall best columns use plain HasPoints,
				// so exactly one of the two groups is visible.
				columnDefinition5.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("InverseBoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(columnDefinition5);

				ColumnDefinition columnDefinition6 = new ColumnDefinition();
				columnDefinition6.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(columnDefinition6);

				ColumnDefinition columnDefinition7 = new ColumnDefinition();
				columnDefinition7.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowGroupBest", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(columnDefinition7);

				ColumnDefinition columnDefinition8 = new ColumnDefinition();
				columnDefinition8.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(columnDefinition8);

				BoxView boxView = new BoxView();
				boxView.SetValue(View.MarginProperty, new Thickness(1.0));
				boxView.SetOnAppTheme(VisualElement.BackgroundColorProperty, FindResource("scoresheetBackground"), FindResource("scoresheetBackgroundDark"));
				// The span must equal the column count (8) so the background covers the whole row.
				// Adding or removing a column means updating this value.
				boxView.SetValue(Grid.ColumnSpanProperty, 8);
				grid.Children.Add(boxView);

				Label label = new Label();
				// Text is fixed black, not themed. Only the BoxView background switches between
				// the light and dark resources.
				label.SetValue(Label.TextColorProperty, Color.Black);
				label.SetValue(View.MarginProperty, new Thickness(5.0, 6.0, 0.0, 3.0));
				label.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label.SetValue(Grid.ColumnProperty, 0);
				label.SetBinding(Label.TextProperty, new Binding("StatName"));
				label.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
				grid.Children.Add(label);

				Label label2 = new Label();
				label2.SetValue(Label.TextColorProperty, Color.Black);
				label2.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label2.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label2.SetValue(Grid.ColumnProperty, 1);
				label2.SetBinding(Label.TextProperty, new Binding("PlayCount"));
				label2.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label2.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label2);

				Label label3 = new Label();
				label3.SetValue(Label.TextColorProperty, Color.Black);
				label3.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label3.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label3.SetValue(Grid.ColumnProperty, 2);
				label3.SetBinding(Label.TextProperty, new Binding("WinPercentageString"));
				// Both visibility and the column width are bound to the same flag. The width
				// collapses the empty space, and IsVisible keeps the text from drawing into a
				// zero-width cell. Change both together.
				label3.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowWinStats", BindingMode.OneWay));
				label3.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label3.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label3);

				Label label4 = new Label();
				label4.SetValue(Label.TextColorProperty, Color.Black);
				label4.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label4.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label4.SetValue(Grid.ColumnProperty, 3);
				label4.SetBinding(Label.TextProperty, new Binding("WinCount"));
				label4.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowWinStats", BindingMode.OneWay));
				label4.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label4.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label4);

				Label label5 = new Label();
				label5.SetValue(Label.TextColorProperty, Color.Black);
				label5.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label5.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label5.SetValue(Grid.ColumnProperty, 4);
				label5.SetBinding(Label.TextProperty, new Binding("LossCount"));
				// This must stay the inverse of HasPoints to match column 4's
				// InverseBoolToColWidthConverter width.
				label5.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("InverseBooleanConverter")));
				label5.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label5.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label5);

				Label label6 = new Label();
				label6.SetValue(Label.TextColorProperty, Color.Black);
				label6.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label6.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label6.SetValue(Grid.ColumnProperty, 5);
				label6.SetBinding(Label.TextProperty, new Binding("Average"));
				label6.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay));
				label6.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label6.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label6);

				Label label7 = new Label();
				label7.SetValue(Label.TextColorProperty, Color.Black);
				label7.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label7.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label7.SetValue(Grid.ColumnProperty, 6);
				label7.SetBinding(Label.TextProperty, new Binding("Best"));
				label7.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowGroupBest", BindingMode.OneWay));
				label7.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label7.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label7);

				Label label8 = new Label();
				label8.SetValue(Label.TextColorProperty, Color.Black);
				label8.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				label8.SetValue(Label.PaddingProperty, new Thickness(0.0));
				label8.SetValue(Grid.ColumnProperty, 7);
				label8.SetBinding(Label.TextProperty, new Binding("OverallBest"));
				label8.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay));
				label8.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				label8.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(label8);

				viewCell.View = grid;
				return viewCell;
			}

			private object FindResource(string key)
			{
				// Walks the ancestors in parentValues order, so the nearest element that defines
				// the key wins and can override an app-wide value.
				foreach (object parent in parentValues)
				{
					if (parent is VisualElement element && element.Resources.TryGetValue(key, out object value))
					{
						return value;
					}
				}
				// If no ancestor defines the key, the application dictionary is used; a key
				// missing there too throws instead of returning null.
				return Application.Current.Resources[key];
			}
		}
	}
}
