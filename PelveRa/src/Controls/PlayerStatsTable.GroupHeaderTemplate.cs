/*
 * Builds, in code, the cell for one group header row of the player stats table: a ViewCell holding
 * a one-row, eight-column Grid whose labels bind to properties of the item the cell shows. Column
 * widths and label visibility bind to the item's ShowWinStats, HasPoints and ShowGroupBest flags
 * through converters fetched as resources, so each optional stat can drop out along with its
 * column. FindResource looks in the elements held in parentValues first and then in the
 * application's resources. Both fields must be set before LoadDataTemplate runs, because it wires
 * taps to root and resolves every resource through parentValues.
 */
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
			/// <summary>
			/// Owning table; each cell built here sends its taps to this table's PlayerRow_Tapped
			/// handler, so it must be non-null before LoadDataTemplate is called.
			/// </summary>
			internal PlayerStatsTable root;
			/// <summary>
			/// Elements searched in array order by FindResource; the first VisualElement whose own
			/// Resources hold the key wins, and other entries are skipped.
			/// </summary>
			internal object[] parentValues;

			/// <summary>
			/// Each call builds a new cell and grid; the cells share only root's handler and the
			/// resource objects found by FindResource.
			/// </summary>
			internal object LoadDataTemplate()
			{
				ViewCell viewCell = new ViewCell();
				Grid grid = new Grid();
				TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
				RowDefinition rowDefinition = new RowDefinition();

				// Same 30-unit height as the single row definition added below, so the grid's row
				// fills the cell.
				viewCell.Height = 30.0;
				grid.SetValue(Grid.RowSpacingProperty, 3.0);
				grid.SetValue(View.MarginProperty, new Thickness(0.0, 0.0, 5.0, 3.0));

				tapGestureRecognizer.Tapped += root.PlayerRow_Tapped;
				// Binding "." passes the whole bound item as the command parameter, so the tap
				// handler gets the data of the row that was tapped.
				tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				grid.GestureRecognizers.Add(tapGestureRecognizer);

				rowDefinition.Height = new GridLength(30.0);
				grid.RowDefinitions.Add(rowDefinition);

				// No width is set here, so this column keeps Grid's default star width and takes
				// whatever space the fixed-width stat columns leave.
				ColumnDefinition nameColumn = new ColumnDefinition();
				grid.ColumnDefinitions.Add(nameColumn);

				ColumnDefinition playCountColumn = new ColumnDefinition();
				// The resource must be a GridLength, or this cast throws InvalidCastException.
				playCountColumn.Width = (GridLength)FindResource("summaryColWidth");
				grid.ColumnDefinitions.Add(playCountColumn);

				ColumnDefinition winPercentageColumn = new ColumnDefinition();
				// The converter gets the ShowWinStats value plus the large width as its parameter,
				// so the column's width follows the flag; only this column uses the large width
				// resource.
				winPercentageColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowWinStats", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidthLarge")));
				grid.ColumnDefinitions.Add(winPercentageColumn);

				ColumnDefinition winCountColumn = new ColumnDefinition();
				winCountColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowWinStats", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(winCountColumn);

				ColumnDefinition lossCountColumn = new ColumnDefinition();
				// Uses the inverse converter, so this column follows the opposite of HasPoints to
				// the average and overall best columns: when one set is shown the other is not.
				lossCountColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("InverseBoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(lossCountColumn);

				ColumnDefinition averageColumn = new ColumnDefinition();
				averageColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(averageColumn);

				ColumnDefinition bestColumn = new ColumnDefinition();
				bestColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("ShowGroupBest", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(bestColumn);

				ColumnDefinition overallBestColumn = new ColumnDefinition();
				overallBestColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("BoolToColWidthConverter"), FindResource("summaryColWidth")));
				grid.ColumnDefinitions.Add(overallBestColumn);

				// Added as the first child so it sits behind the labels; spanning all eight
				// columns gives the whole row one background.
				BoxView boxView = new BoxView();
				boxView.SetValue(View.MarginProperty, new Thickness(1.0));
				// Takes the light or the dark background resource, depending on the app theme.
				boxView.SetOnAppTheme(VisualElement.BackgroundColorProperty, FindResource("scoresheetBackground"), FindResource("scoresheetBackgroundDark"));
				boxView.SetValue(Grid.ColumnSpanProperty, 8);
				grid.Children.Add(boxView);

				Label nameLabel = new Label();
				// Text stays black in both themes, set against the theme-dependent background
				// above.
				nameLabel.SetValue(Label.TextColorProperty, Color.Black);
				nameLabel.SetValue(View.MarginProperty, new Thickness(5.0, 6.0, 0.0, 3.0));
				nameLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				nameLabel.SetValue(Grid.ColumnProperty, 0);
				nameLabel.SetBinding(Label.TextProperty, new Binding("StatName"));
				// Only the name label wraps; the stat labels below use NoWrap so numbers stay on
				// one line in their narrow columns.
				nameLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
				grid.Children.Add(nameLabel);

				Label playCountLabel = new Label();
				playCountLabel.SetValue(Label.TextColorProperty, Color.Black);
				playCountLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				playCountLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				playCountLabel.SetValue(Grid.ColumnProperty, 1);
				playCountLabel.SetBinding(Label.TextProperty, new Binding("PlayCount"));
				playCountLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				playCountLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(playCountLabel);

				Label winPercentageLabel = new Label();
				winPercentageLabel.SetValue(Label.TextColorProperty, Color.Black);
				winPercentageLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				winPercentageLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				winPercentageLabel.SetValue(Grid.ColumnProperty, 2);
				winPercentageLabel.SetBinding(Label.TextProperty, new Binding("WinPercentageString"));
				// Visibility binds to the same flag as this column's width, so the label and its
				// column hide together.
				winPercentageLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowWinStats", BindingMode.OneWay));
				winPercentageLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				winPercentageLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(winPercentageLabel);

				Label winCountLabel = new Label();
				winCountLabel.SetValue(Label.TextColorProperty, Color.Black);
				winCountLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				winCountLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				winCountLabel.SetValue(Grid.ColumnProperty, 3);
				winCountLabel.SetBinding(Label.TextProperty, new Binding("WinCount"));
				winCountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowWinStats", BindingMode.OneWay));
				winCountLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				winCountLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(winCountLabel);

				Label lossCountLabel = new Label();
				lossCountLabel.SetValue(Label.TextColorProperty, Color.Black);
				lossCountLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				lossCountLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				lossCountLabel.SetValue(Grid.ColumnProperty, 4);
				lossCountLabel.SetBinding(Label.TextProperty, new Binding("LossCount"));
				// InverseBooleanConverter mirrors the inverse width converter on column 4, keeping
				// the label's visibility and its column's width in step.
				lossCountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay, (IValueConverter)FindResource("InverseBooleanConverter")));
				lossCountLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				lossCountLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(lossCountLabel);

				Label averageLabel = new Label();
				averageLabel.SetValue(Label.TextColorProperty, Color.Black);
				averageLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				averageLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				averageLabel.SetValue(Grid.ColumnProperty, 5);
				averageLabel.SetBinding(Label.TextProperty, new Binding("Average"));
				averageLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay));
				averageLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				averageLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(averageLabel);

				Label bestLabel = new Label();
				bestLabel.SetValue(Label.TextColorProperty, Color.Black);
				bestLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				bestLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				bestLabel.SetValue(Grid.ColumnProperty, 6);
				bestLabel.SetBinding(Label.TextProperty, new Binding("Best"));
				// ShowGroupBest drives both this label and column 6, independently of HasPoints.
				bestLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowGroupBest", BindingMode.OneWay));
				bestLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				bestLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(bestLabel);

				Label overallBestLabel = new Label();
				overallBestLabel.SetValue(Label.TextColorProperty, Color.Black);
				overallBestLabel.SetValue(View.MarginProperty, new Thickness(0.0, 6.0));
				overallBestLabel.SetValue(Label.PaddingProperty, new Thickness(0.0));
				overallBestLabel.SetValue(Grid.ColumnProperty, 7);
				overallBestLabel.SetBinding(Label.TextProperty, new Binding("OverallBest"));
				overallBestLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPoints", BindingMode.OneWay));
				overallBestLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
				overallBestLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
				grid.Children.Add(overallBestLabel);

				// The grid is the cell's only content; the returned ViewCell is typed as object
				// because callers take the result as an object.
				viewCell.View = grid;
				return viewCell;
			}

			/// <summary>
			/// Resolves a key against the parent elements first, then falls back to
			/// Application.Current.Resources for any key none of them holds.
			/// </summary>
			private object FindResource(string key)
			{
				foreach (object parent in parentValues)
				{
					if (parent is VisualElement element && element.Resources.TryGetValue(key, out object value))
					{
						return value;
					}
				}
				return Application.Current.Resources[key];
			}
		}
	}
}
