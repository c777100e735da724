/*
 * Builds, in code, one row cell for a summary list: a 30-unit-high ViewCell whose ten-column grid
 * holds labels bound to the row item's properties. Seven of the columns take their width from the
 * item's Hide… flags, and two thin lines are laid over the row. Resources and named elements are
 * found by searching parentValues in order, with the application's resources as the last resort
 * for resources. parentValues must therefore be set before LoadDataTemplate runs.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PelveRa
{
    public partial class SummaryPage : TabbedPage
    {
        private sealed partial class GameRowTemplate
        {
            /// <summary>
            /// Searched front to back by FindResource and FindReference, so the first match wins.
            /// Entries that are not VisualElement or BindableObject are skipped.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                ViewCell cell = new ViewCell();
                cell.Height = 30.0;

                Grid grid = new Grid();
                // The whole row's background colour is derived from the item's PlayCount through a
                // converter resource.
                grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("PlayCount", converter: (IValueConverter)FindResource("PlayCountColourConverter")));
                grid.Margin = new Thickness(0.0, 0.0, 5.0, 0.0);

                // A single 30-unit row matches the cell height set above.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

                // Columns 0–2 (index, title, play count) are always shown. The title column has
                // the default star width and takes whatever space the fixed columns leave.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                // Columns 3–9 are hideable, and their order must match the column numbers given to
                // the labels below. For example, HideWinPct governs column 6, which holds
                // WinPctString.
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideDuration", "summaryColWidthXLarge"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideLocationCount", "summaryColWidth"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HidePlayerCount", "summaryColWidth"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideWinPct", "summaryColWidthLarge"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideWinCount", "summaryColWidth"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideAvgScore", "summaryColWidthLarge"));
                grid.ColumnDefinitions.Add(CreateHideableColumn("HideHighScore", "summaryColWidth"));

                // Path "." hands the whole row item to the converter. Its parameter is the element
                // named gridPlays, or null if no parent's name scope has that name.
                Binding indexBinding = new Binding(".", converter: (IValueConverter)FindResource("ListViewIndexConverter"), converterParameter: FindReference("gridPlays"));
                grid.Children.Add(CreateLabel(0, indexBinding, LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(1, new Binding("Title"), LineBreakMode.TailTruncation, false));
                grid.Children.Add(CreateLabel(2, new Binding("PlayCount"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(3, new Binding("DurationString"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(4, new Binding("LocationCount"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(5, new Binding("PlayerCount"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(6, new Binding("WinPctString"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(7, new Binding("WinCount"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(8, new Binding("AverageScore"), LineBreakMode.NoWrap, true));
                grid.Children.Add(CreateLabel(9, new Binding("HighScore"), LineBreakMode.NoWrap, true));

                // No row is set, so this line sits in row 0 and spans all ten columns. It is a
                // 2-unit bar at the top that shows only when IsLastHIndex is true.
                BoxView hIndexLine = new BoxView();
                Grid.SetColumnSpan(hIndexLine, 10);
                hIndexLine.HeightRequest = 2.0;
                hIndexLine.VerticalOptions = LayoutOptions.Start;
                hIndexLine.HorizontalOptions = LayoutOptions.Fill;
                hIndexLine.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLastHIndex"));
                hIndexLine.BackgroundColor = (Color)FindResource("linkBlue");
                grid.Children.Add(hIndexLine);

                // A 1-unit dark-grey line pinned to the bottom of every row.
                BoxView separator = new BoxView();
                Grid.SetColumnSpan(separator, 10);
                separator.HeightRequest = 1.0;
                separator.VerticalOptions = LayoutOptions.End;
                separator.HorizontalOptions = LayoutOptions.Fill;
                separator.BackgroundColor = Color.DarkGray;
                grid.Children.Add(separator);

                cell.View = grid;
                return cell;
            }

            private ColumnDefinition CreateHideableColumn(string hidePath, string widthKey)
            {
                ColumnDefinition column = new ColumnDefinition();
                // The converter receives the hide flag as its value and the width resource as its
                // parameter. The column width therefore follows the item's flag through a one-way
                // binding.
                column.SetBinding(ColumnDefinition.WidthProperty, new Binding(hidePath, BindingMode.OneWay, (IValueConverter)FindResource("InverseBoolToColWidthConverter"), FindResource(widthKey)));
                return column;
            }

            private Label CreateLabel(int column, BindingBase textBinding, LineBreakMode lineBreakMode, bool centered)
            {
                Label label = new Label();
                // The 5-unit top margin lowers the text inside the 30-unit row.
                label.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
                Grid.SetColumn(label, column);
                label.Style = (Style)FindResource("labelSmall");
                label.SetBinding(Label.TextProperty, textBinding);
                label.LineBreakMode = lineBreakMode;
                if (centered)
                {
                    label.HorizontalTextAlignment = TextAlignment.Center;
                }
                return label;
            }

            private object FindResource(string key)
            {
                foreach (VisualElement parent in parentValues.OfType<VisualElement>())
                {
                    // Parents whose Resources is null are passed over rather than causing an
                    // error.
                    if (parent.Resources != null && parent.Resources.TryGetValue(key, out object value))
                    {
                        return value;
                    }
                }
                // This is reached only when no parent holds the key. A key missing here as well
                // makes the indexer throw.
                return Application.Current.Resources[key];
            }

            private object FindReference(string name)
            {
                foreach (BindableObject parent in parentValues.OfType<BindableObject>())
                {
                    // Elements without a name scope yield null, which the ?. turns into a skipped
                    // parent. If no scope has the name, null is returned.
                    INameScope scope = NameScope.GetNameScope(parent);
                    object found = scope?.FindByName(name);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }
    }
}
