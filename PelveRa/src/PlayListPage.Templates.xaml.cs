/*
 * Builds in code the two cell layouts for the page's grouped play list. One is a group header: a
 * bar in the primary color with a calendar icon and the group name. The other is a play row whose
 * optional parts hide while their bound text is empty. Both methods return a ViewCell typed as
 * object. The header is built by a nested class that keeps a reference to the page, so it looks up
 * resources on the page before the application; the row template reads application resources only.
 */
using Xamarin.Forms;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        private object LoadGroupHeaderTemplate()
        {
            // A new helper is made on each call, with root set to this page so that its resource
            // lookups check the page's dictionary first.
            return new GroupHeaderTemplate { root = this }.LoadDataTemplate();
        }

        /// <summary>
        /// Builds one play row: the sync mark, the game title, then location, duration and
        /// expansion count, the players and the tags, each hidden while it is empty.
        /// </summary>
        private object LoadItemTemplate()
        {
            // One converter instance is fetched once and shared by every visibility binding below;
            // the resource must be an IValueConverter or the cast throws.
            var notEmpty = (IValueConverter)Application.Current.Resources["StringNotEmptyConverter"];
            // Binds Text and IsVisible to the same path, so an empty value removes the label
            // instead of leaving a gap in the horizontal details row.
            Label BoundLabel(string path, string style)
            {
                var label = new Label { Style = (Style)Application.Current.Resources[style], VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.NoWrap };
                label.SetBinding(Label.TextProperty, path);
                label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: notEmpty));
                return label;
            }

            // The rows are: a fixed 20-unit title row, a star-sized details row, then auto rows
            // for players and tags. The first column is 25 units wide and holds the sync mark.
            var grid = new Grid { HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(10, 0, 0, 10) };
            grid.RowDefinitions.Add(new RowDefinition { Height = 20 });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 25 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // The 8-unit top margin and -8 bottom margin push the 12x12 icon downward without
            // growing its cell.
            var syncImage = new Image { Margin = new Thickness(0, 8, 0, -8), WidthRequest = 12, HeightRequest = 12 };
            syncImage.SetBinding(Image.SourceProperty, "SyncImage");
            syncImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("SyncImage", converter: notEmpty));
            // With no row or column given, the icon goes into row 0, column 0.
            grid.Children.Add(syncImage);

            var title = new Label { Style = (Style)Application.Current.Resources["listitemheader"], Margin = new Thickness(5, 0, 0, 0), LineBreakMode = LineBreakMode.NoWrap };
            title.SetBinding(Label.TextProperty, "GameTitle");
            // Text decorations come from each item, so the title's styling can differ from row to
            // row.
            title.SetBinding(Label.TextDecorationsProperty, "Decoration");
            grid.Children.Add(title, 1, 0);

            var details = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(15, 0) };
            // This icon has no visibility binding, so it stays visible even when all three labels
            // beside it are hidden.
            details.Children.Add(new Image { HeightRequest = 14, Source = "location.png" });
            details.Children.Add(BoundLabel("LocationDisplayName", "labelSmall"));
            details.Children.Add(BoundLabel("DurationDisplayString", "labelSmall"));
            details.Children.Add(BoundLabel("ExpansionPlayCount", "labelSmall"));
            grid.Children.Add(details, 1, 1);

            var players = BoundLabel("PlayerString", "labelSmall");
            // The player string is rendered as HTML markup, not as plain text.
            players.TextType = TextType.Html;
            players.Margin = new Thickness(15, 0, 0, 0);
            grid.Children.Add(players, 1, 2);

            var tags = BoundLabel("TagString", "labelXSmall");
            tags.TextColor = Color.White;
            tags.BackgroundColor = (Color)Application.Current.Resources["colorPrimary"];
            tags.Padding = new Thickness(4, 2);
            tags.Margin = new Thickness(15, 0, 0, 0);
            // Start alignment makes the colored background fit the tag text instead of stretching
            // across the column, and the wrap mode overrides the helper's NoWrap.
            tags.HorizontalOptions = LayoutOptions.Start;
            tags.LineBreakMode = LineBreakMode.WordWrap;
            grid.Children.Add(tags, 1, 3);

            return new ViewCell { View = grid };
        }

        private sealed class GroupHeaderTemplate
        {
            internal PlayListPage root;

            internal object LoadDataTemplate()
            {
                // The 25-unit height matches the height requests of the bar, the icon and the
                // label.
                ViewCell cell = new ViewCell
                {
                    Height = 25d
                };

                StackLayout layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill,
                    BackgroundColor = (Color)FindResource("colorPrimary"),
                    HeightRequest = 25d
                };

                Image icon = new Image
                {
                    Source = ImageSource.FromFile("calendar_dark.png"),
                    HeightRequest = 25d,
                    Margin = new Thickness(3d, 0d),
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Fill,
                    Aspect = Aspect.AspectFit
                };
                layout.Children.Add(icon);

                Label label = new Label
                {
                    HeightRequest = 25d,
                    Margin = new Thickness(1d)
                };
                // A OneTime binding reads GroupName once when the cell is bound; later changes to
                // it do not update the header.
                label.SetBinding(Label.TextProperty, new Binding("GroupName", BindingMode.OneTime));
                label.VerticalTextAlignment = TextAlignment.Center;
                label.TextColor = Color.White;
                label.Style = (Style)FindResource("labelXLarge");
                label.LineBreakMode = LineBreakMode.NoWrap;
                layout.Children.Add(label);

                cell.View = layout;
                return cell;
            }

            /// <summary>
            /// Checks the page's resources first and falls back to the application's. For example,
            /// a page-level colorPrimary overrides the application's color for the header bar.
            /// </summary>
            private object FindResource(string key)
            {
                object value;
                if (root != null && root.Resources != null && root.Resources.TryGetValue(key, out value))
                {
                    return value;
                }

                return Application.Current.Resources[key];
            }
        }
    }
}
