/*
 * Builds a custom legend for an OxyPlot pie series by rebuilding pnlLenged on each Refresh. Each
 * slice gets one horizontal row holding a square in the slice's actual fill colour and a label
 * with its text. The reverse flag lists the slices last-first; the rows are built the same way in
 * both orders.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Legend : ContentView
    {
        public Legend() => InitializeComponent();

        public void Refresh(OxyPlot.Series.PieSeries series, int fontSize = 9, bool reverse = false)
        {
            // Earlier rows are removed first, so repeated calls do not pile up entries.
            pnlLenged.Children.Clear();
            if (reverse)
            {
                // Reverse is the LINQ enumerable form, so the slice collection itself is not
                // reordered.
                foreach (var s in series.Slices.Reverse<OxyPlot.Series.PieSlice>())
                {
                    BoxView styleIndicator = new BoxView();
                    styleIndicator.VerticalOptions = LayoutOptions.Center;
                    // The swatch is one unit smaller than the font, e.g. fontSize 9 gives an 8×8
                    // square that is centred against the label.
                    styleIndicator.HeightRequest = fontSize - 1;
                    styleIndicator.WidthRequest = fontSize - 1;
                    styleIndicator.Color = s.ActualFillColor.ToColour();
                    // Color and BackgroundColor are both set to the slice colour so that the
                    // square is filled in the same colour.
                    styleIndicator.BackgroundColor = s.ActualFillColor.ToColour();
                    Label lbl = new Label { Text = s.Label, FontSize = fontSize };

                    Xamarin.Forms.StackLayout stack = new StackLayout { Orientation = StackOrientation.Horizontal };
                    stack.Children.Add(styleIndicator);
                    stack.Children.Add(lbl);
                    pnlLenged.Children.Add(stack);
                }
            }
            else
            {
                // Rows follow the slices in their stored order.
                foreach (var s in series.Slices)
                {
                    BoxView styleIndicator = new BoxView();
                    styleIndicator.VerticalOptions = LayoutOptions.Center;
                    styleIndicator.HeightRequest = fontSize - 1;
                    styleIndicator.WidthRequest = fontSize - 1;
                    styleIndicator.Color = s.ActualFillColor.ToColour();
                    styleIndicator.BackgroundColor = s.ActualFillColor.ToColour();
                    Label lbl = new Label { Text = s.Label, FontSize = fontSize };

                    Xamarin.Forms.StackLayout stack = new StackLayout { Orientation = StackOrientation.Horizontal };
                    stack.Children.Add(styleIndicator);
                    stack.Children.Add(lbl);
                    pnlLenged.Children.Add(stack);
                }
            }
        }
    }
}
