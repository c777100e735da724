// Stand-in for the OxyPlot.Xamarin.Forms package: a PlotView that holds its model; nothing is drawn.
using Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
    /// <summary>
    /// Stand-in for OxyPlot's Xamarin.Forms chart view. It only holds its <see cref="Model"/>:
    /// nothing is drawn (the host prints the model). The view is not attached to the model, so
    /// one model may be set on several PlotViews.
    /// </summary>
    public class PlotView : View
    {
        public static readonly BindableProperty ModelProperty = BindableProperty.Create(
            nameof(Model), typeof(PlotModel), typeof(PlotView), null);

        public PlotView()
        {
        }

        /// <summary>The chart's model; the getter returns the instance that was set (default null).</summary>
        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
