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

            LabelFormatString = "{0:}";
            LabelMargin = 5;
            StrokeThickness = 2;
            StrokeColor = App.PlotStrokeColour;
        }

        protected override void RenderLabel(IRenderContext rc, OxyRect clippingRect, OxyRect rect, double value, int i)
        {
            // i counts only the valid items that were drawn, so it is mapped back to the item's
            // own index; otherwise the label would come from the wrong bar.
            var item = GetItem(ValidItemsIndexInversion[i]);

            var s = StringHelper.Format(ActualCulture, LabelFormatString, item, value);

            OxyPlot.HorizontalAlignment ha;
            ScreenPoint pt;

            BarItemLabel bitemLabel = item as BarItemLabel;
            // A plain BarItem, or a null or empty Label, leaves only the formatted value.
            if (bitemLabel != null && !string.IsNullOrEmpty(bitemLabel.Label))
            {
                s += " " + bitemLabel.Label;
            }

            // Every case centres the text vertically on the bar.
            switch (LabelPlacement)
            {
                case LabelPlacement.Inside:
                    // The text is right-aligned so it ends LabelMargin before the bar end and
                    // stays inside the bar.
                    pt = new ScreenPoint(rect.Right - LabelMargin, (rect.Top + rect.Bottom) / 2);
                    ha = OxyPlot.HorizontalAlignment.Right;
                    break;
                case LabelPlacement.Middle:
                    pt = new ScreenPoint((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
                    ha = OxyPlot.HorizontalAlignment.Center;
                    break;
                case LabelPlacement.Base:
                    pt = new ScreenPoint(rect.Left + LabelMargin, (rect.Top + rect.Bottom) / 2);
                    ha = OxyPlot.HorizontalAlignment.Left;
                    break;
                // Any other placement puts the text past the bar end, starting LabelMargin beyond
                // it and growing away from the bar.
                default:
                    pt = new ScreenPoint(rect.Right + LabelMargin, (rect.Top + rect.Bottom) / 2);
                    ha = OxyPlot.HorizontalAlignment.Left;
                    break;
            }

            rc.DrawClippedText(clippingRect, pt, s, ActualTextColor, ActualFont, ActualFontSize,
                ActualFontWeight, 0, ha, VerticalAlignment.Middle);
        }
    }
}
