/*
 * Shows one chart on a full page, built in one of four ways: from a StatDictionary, from a ready
 * plot model, as bar series of point lists over a date axis, or from a pie series. Each
 * constructor sets isInitialised last, so OnSizeAllocated ignores layout passes that happen during
 * construction. Later, a size change rebuilds the chart only for the StatDictionary path, since
 * only that constructor sets statDict. The cached width and height make the rebuild run only when
 * the size really changes.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LargeChart : ContentPage
    {
        private StatDictionary statDict;
        private List<List<DataPoint>> LastMonthPlaysData;
        /// <summary>
        /// Stays false until a constructor has finished, so size callbacks raised while the page is
        /// being built do not rebuild the chart.
        /// </summary>
        private bool isInitialised = false;

        private double height;
        private double width;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if(width > 0 && height > 0 && isInitialised)
            {
                // Repeated layout passes with the same size are skipped, so the plot model is not
                // rebuilt for nothing.
                if (width != this.width || height != this.height)
                {
                    this.width = width;
                    this.height = height;
                    if(statDict != null)
                    {
                        CreateFromStatDict();
                    }
                }
            }
        }

        public LargeChart(StatDictionary statDict, string title)
        {
            InitializeComponent();

            Title = title;
            this.statDict = statDict;

            // Title is assigned first because CreateFromStatDict passes it to GetPlotModel.
            CreateFromStatDict();

            isInitialised = true;
        }

        public LargeChart(ViewResolvingPlotModel model)
        {
            InitializeComponent();

            chart.Model = model;
            Title = chart.Model.Title;

            isInitialised = true;
        }

        public LargeChart(List<List<DataPoint>> lastMonthPlaysData, DateTime from, DateTime to, Summary.enStepSize stepSize)
        {
            InitializeComponent();

            LastMonthPlaysData = lastMonthPlaysData;
            CreateLastMonthPlaysChart(from, to, stepSize);

            Title = chart.Model.Title;
            isInitialised = true;
        }

        public LargeChart(string title, PieSeries oxyPie)
        {
            InitializeComponent();

            chart.Model = App.RootPage.PieModel("", 13);

            oxyPie.OutsideLabelFormat = "{1}";
            oxyPie.FontSize = 10;
            oxyPie.TickRadialLength = 15;
            oxyPie.TickHorizontalLength = 5;

            chart.Model.Series.Add(oxyPie);
            chart.Model.Padding = new OxyThickness(50, 15, 50, 5);

            Title = title;
            isInitialised = true;
        }

        private void CreateFromStatDict()
        {
            // Uses the full display width in device-independent units, not the page's allocated
            // width; for example, 1080 pixels at density 3 gives 360.
            double viewWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            ViewResolvingPlotModel model = statDict.GetPlotModel(Title, viewWidth, 30);

            // If no model is returned, the chart keeps whatever model it already had.
            if(model != null)
            {
                chart.Model = model;
                // The page Title already carries the title text, so the model's own title is
                // blanked.
                chart.Model.Title = "";
            }
        }

        private void CreateLastMonthPlaysChart(DateTime from, DateTime to, Summary.enStepSize stepSize)
        {
            chart.Model = App.RootPage.BarModel("Plays Over Time", 11);

            if (!LastMonthPlaysData.IsNullOrEmpty())
            {
                // The axis ends one day before `to`, so the last day is not shown as a column.
                DateTimeAxis XAxis = App.RootPage.ColumnDateAxis(from, to.AddDays(-1), stepSize);
                chart.Model.Axes.Add(XAxis);

                double maxY = 0;
                foreach (List<DataPoint> data in LastMonthPlaysData)
                {
                    LinearBarSeries oxyBars = new LinearBarSeries() { BarWidth = 10 };
                    oxyBars.Points.AddRange(data);
                    chart.Model.Series.Add(oxyBars);

                    // The Y axis must fit the tallest bar across all series; for example, series
                    // maxima of 3 and 7 give maxY = 7.
                    double max = data.Max(v => v.Y);
                    maxY = Math.Max(maxY, max);
                }

                LinearAxis YAxis = App.RootPage.ColumnYAxis(maxY, 0);
                chart.Model.PlotAreaBorderThickness = new OxyThickness(0);
                chart.Model.Axes.Add(YAxis);

                // When every value is zero or below, maxY stays 0 and the chart is hidden rather
                // than drawn empty.
                chart.IsVisible = maxY > 0;
                chart.Model.InvalidatePlot(true);
            }
            else
            {
                chart.IsVisible = false;
            }
        }
    }
}
