using System.Reflection;
using OxyPlot;

namespace PelveRa
{
    /// <summary>
    /// A plot model that moves to whichever PlotView shows it last, so a chart can be opened large
    /// while its small view still holds it; a plain PlotModel throws when a second view takes it.
    /// </summary>
    public class ViewResolvingPlotModel : PlotModel, IPlotModel
    {
        private static readonly MethodInfo BaseAttachPlotView = typeof(PlotModel).GetMethod("OxyPlot.IPlotModel.AttachPlotView", BindingFlags.Instance | BindingFlags.NonPublic);

        void IPlotModel.AttachPlotView(IPlotView plotView)
        {
            if (plotView != null && PlotView != null && !ReferenceEquals(PlotView, plotView))
                BaseAttachPlotView.Invoke(this, new object[] { null });

            BaseAttachPlotView.Invoke(this, new object[] { plotView });
        }
    }
}
