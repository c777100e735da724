using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;

namespace PelveRa.Controls
{
    public class BarItemLabel : BarItem
    {
        public string Label { get; set; }

        public BarItemLabel(string label, double value, int categoryIndex = -1)
            :
            base(value, categoryIndex)
        {
            Label = label;
        }
    }

    public class BarSeriesLabel : BarSeries
    {

        public BarSeriesLabel(string title)
        {
            Title = title;

            // The item's own label follows the value; an empty Label leaves only the value.
            LabelFormatString = "{0:} {Label}";
            LabelMargin = 5;
            StrokeThickness = 2;
            StrokeColor = App.PlotStrokeColour;
        }
    }
}
