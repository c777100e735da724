/*
 * Builds the row template for plain text items on the play page. Each item becomes one
 * non-wrapping, large-styled label bound to the item itself.
 */
using System;
using PelveRa.Controls;
using PelveRa.Popups;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class PlayPage : ContentPage
    {
        private static Random r = new Random();

        private DataTemplate CreateTextItemTemplate()
        {
            return new DataTemplate(() =>
            {
                Label label = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Padding = new Thickness(15, 5, 0, 0),
                    VerticalTextAlignment = TextAlignment.Center,
                    Style = Resources.TryGetValue("labelLarge", out object style)
                        ? (Style)style
                        : (Style)Application.Current.Resources["labelLarge"],
                    LineBreakMode = LineBreakMode.NoWrap
                };

                // Binding to "." shows the item's own string form, so any item type can use this
                // template.
                label.SetBinding(Label.TextProperty, ".");
                return label;
            });
        }
    }
}
