using Xamarin.Forms;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        /// <summary>
        /// Builds the group header cell in code; each call to LoadDataTemplate returns a new cell,
        /// so headers never share views.
        /// </summary>
        private sealed class GroupHeaderTemplate
        {
            internal PlayListPage root;

            internal object LoadDataTemplate()
            {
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
                // OneTime binding reads GroupName once when the cell gets its context; a later
                // change to the name is not shown.
                label.SetBinding(Label.TextProperty, new Binding("GroupName", BindingMode.OneTime));
                label.VerticalTextAlignment = TextAlignment.Center;
                label.TextColor = Color.White;
                // The labelXLarge style is applied after TextColor, so a TextColor in that style
                // replaces the white set above.
                label.Style = (Style)FindResource("labelXLarge");
                label.LineBreakMode = LineBreakMode.NoWrap;
                layout.Children.Add(label);

                cell.View = layout;
                return cell;
            }

            private object FindResource(string key)
            {
                object value;
                // Page resources win over application resources; without a page, or without the
                // key there, the lookup falls through.
                if (root != null && root.Resources != null && root.Resources.TryGetValue(key, out value))
                {
                    return value;
                }

                // The indexer throws KeyNotFoundException when neither dictionary holds the key.
                return Application.Current.Resources[key];
            }
        }
    }
}
