/*
 * Tallies named statistics and turns them into OxyPlot chart data. A StatDictionary accumulates a
 * decimal total and a count per key through its Add overloads. Callers then read it as pie slices,
 * as bar or column series, or as a whole plot model from GetPlotModel. The base class returns no
 * plot model from GetPlotModel; the two subclasses build one, either by bucketing numeric day keys
 * into bars or by ranking entries into labelled columns.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using PelveRa.Controls;

namespace PelveRa
{
    public class GameStat
    {
        public decimal? Value { get; set; }
        public string Label { get; set; }
        public string BarCategory { get; set; }
        public int Count { get; set; }
        public decimal? Percentage { get; set; }

        public GameStat(decimal value, string label, string barCategory)
        {
            Value = value;
            Label = label;
            BarCategory = barCategory;
        }

        public GameStat()
        {
        }
    }

    /// <summary>
    /// Keys are stat names. Each GameStat carries its own Label and BarCategory, which the chart
    /// builders match against instead of the key.
    /// </summary>
    public class StatDictionary : Dictionary<string, GameStat>
    {
        #region public properties
        /// <summary>
        /// Reading this mutates the dictionary: it adds an "_Other_" entry and refills it with the
        /// overflow values on every read.
        /// </summary>
        public List<PieSlice> PieSlices
        {
            get
            {
                // Only entries with a positive Value become slices. The top MaxSliceCount of them
                // are kept, and the rest are summed into "_Other_". For example, with the default
                // 8 and 10 positive entries, the 9th and 10th are summed into Other and 9 slices
                // are returned.
                List<PieSlice> returnList = new List<PieSlice>();
                int i = 0;
                if (!Keys.Contains("_Other_"))
                    Add("_Other_", new GameStat(0, "Other", ""));
                // Other is reset to 0 before the first pass, so a total left over from a previous
                // read is neither counted as an entry nor added into itself.
                this["_Other_"].Value = 0;

                var total = Sum;
                int count = 0;
                decimal other = 0;
                foreach (var stat in Values.OrderByDescending(g => g.Value))
                {
                    if (!(stat.Value <= 0))
                    {
                        if (count >= MaxSliceCount)
                        {
                            other += stat.Value.Value;
                        }
                        count++;
                    }
                }
                this["_Other_"].Value = other;
                count = 0;
                // The second pass uses the same descending order, so the entries kept here are
                // exactly those the first pass did not sum. Other is always allowed through and
                // does not use up a slot.
                foreach (var stat in this.OrderByDescending(g => g.Value.Value))
                {
                    var gameStat = stat.Value;
                    if (stat.Key == "_Other_" || count < MaxSliceCount)
                    {
                        if (!(gameStat.Value <= 0))
                        {
                            if (stat.Key != "_Other_")
                                count++;
                            // Colours cycle through App.colors. The 1st and (n+1)th slices share a
                            // colour when there are n colours.
                            if (i >= App.colors.Length)
                                i = 0;
                            Color c = App.colors[i];

                            returnList.Add(new PieSlice(gameStat.Label, (double)gameStat.Value.Value) { Fill = c.ToOxyColour() });
                            i++;
                        }
                    }
                }

                return returnList;
            }
        }
        /// <summary>
        /// Each matching stat becomes one item placed at the index of its BarCategory in
        /// barCategories. With ["Won","Lost"], a "Lost" stat goes to position 1. Labels are wrapped
        /// in parentheses, and values are rounded to 2 places.
        /// </summary>
        public BarSeriesLabel BarSeries(string title, Color colour, List<string> barCategories)
        {
            BarSeriesLabel bsl = new BarSeriesLabel(title);

            foreach (var stat in Values)
            {
                if (barCategories.Contains(stat.BarCategory))
                {
                    var label = !string.IsNullOrEmpty(stat.Label) ? $"({stat.Label})" : "";
                    bsl.Items.Add(new BarItemLabel(label, Math.Round((double)stat.Value.Value, 2), barCategories.IndexOf(stat.BarCategory)));
                }
            }
            bsl.FillColor = colour.ToOxyColour();
            return bsl;
        }
        /// <summary>
        /// Builds one series per stat whose Label appears in columnCategories. Each series holds a
        /// single item at that label's index, so each column gets its own series title in the
        /// legend.
        /// </summary>
        public List<BarSeries> ColumnSeries(List<string> columnCategories)
        {
            List<BarSeries> cs = new List<BarSeries>();

            foreach (var stat in Values)
            {
                if (columnCategories.Contains(stat.Label))
                {
                    var columnSeries = new OxyPlot.Series.BarSeries
                    {
                        Title = stat.Label,
                        LabelFormatString = "{0:}",
                        FontSize = 11,
                        LabelMargin = 5,
                        StrokeThickness = 0,
                        StrokeColor =  OxyColors.Transparent
                    };

                    columnSeries.Items.Add(new BarItem(Math.Round((double)stat.Value.Value, 2), columnCategories.IndexOf(stat.Label)));
                    cs.Add(columnSeries);
                }
            }
            return cs;
        }

        /// <summary>
        /// A null Value counts as zero here.
        /// </summary>
        public decimal Sum => Values.Sum(gs => gs.Value.HasValue ? gs.Value.Value : 0);
        #endregion

        #region public methods
        /// <summary>
        /// Adds to an existing entry's total or creates an entry whose Label is the key. A stored
        /// null Value stays null after adding, because nullable decimal arithmetic keeps null.
        /// </summary>
        public new void Add(string key, decimal value)
        {
            if (TryGetValue(key, out var gs))
                gs.Value += value;
            else
                Add(key, new GameStat(value, key, ""));
        }
        /// <summary>
        /// Same as the two-argument Add, but also accumulates the count.
        /// </summary>
        public void Add(string key, decimal value, int count)
        {
            if (TryGetValue(key, out var gs))
            {
                gs.Value += value;
                gs.Count += count;
            }
            else
                Add(key, new GameStat(value, key, "") { Count = count});
        }
        public virtual ViewResolvingPlotModel GetPlotModel(string title, double screenWidth, int modifier) => null;
        #endregion

        #region variables
        public double CombineThreshold = 5;
        public int MaxSliceCount = 8;
        #endregion
    }

    #region subclasses
    public class DaysBetweenStatDictionary : StatDictionary
    {
        /// <summary>
        /// Keys are day counts stored as strings, and the third argument is the largest day to
        /// show.
        /// </summary>
        public override ViewResolvingPlotModel GetPlotModel(string title, double screenWidth, int maxX)
        {
            var model = App.RootPage.BarModel(title, 11);

            if (!this.IsNullOrEmpty())
            {
                int minX = (int)Keys.Min(d => Double.Parse(d));
                StatDictionary statDict = new StatDictionary();
                // Allows about one bar per 15 units of width. For example, 600 wide gives 40 bars.
                int barCount = (int)(screenWidth / 15);
                if (maxX - minX > barCount)
                {
                    // When the key range is wider than the bar budget, keys are floored to
                    // multiples of the multiplier, and their values are summed. For example, minX
                    // 0, maxX 200 and 40 bars give a multiplier of 5, so key 13 falls in bucket
                    // 10. Keys above maxX are dropped in this branch only.
                    int multiplier = (maxX - minX) / barCount;
                    foreach (var kvp in this.OrderBy(d => Double.Parse(d.Key)))
                    {
                        // int.Parse here requires whole-number keys once bucketing is needed.
                        if (int.Parse(kvp.Key) <= maxX)
                            statDict.Add(((int.Parse(kvp.Key) / multiplier) * multiplier).ToString(), kvp.Value.Value.Value);
                    }
                }
                else
                    statDict = this;

                var barSeries = new LinearBarSeries { BarWidth = 10 };
                double maxY = 0;
                foreach (var kvp in statDict.OrderBy(d => Double.Parse(d.Key)))
                {
                    barSeries.Points.Add(new DataPoint(Double.Parse(kvp.Key), (double)kvp.Value.Value.Value));
                    maxY = Math.Max(maxY, (double)kvp.Value.Value.Value);
                }

                model.Series.Add(barSeries);
                // The x range is padded by one on each side. The y axis is scaled to the tallest
                // bar.
                var xAxis = App.RootPage.LinearXAxis(minX - 1, maxX + 1);
                var yAxis = App.RootPage.ColumnYAxis(maxY, 0);
                model.PlotAreaBorderThickness = new OxyThickness(0);
                model.Axes.Add(xAxis);
                model.Axes.Add(yAxis);
            }

            return model;
        }
    }

    public class PlayedWithStatDictionary : StatDictionary
    {
        public override ViewResolvingPlotModel GetPlotModel(string title, double screenWidth, int widthModifier)
        {
            var model = App.RootPage.BarModel(title, 11);

            // The category axis is moved to the bottom so that names run along x, with values on
            // the left axis.
            CategoryAxis plotArea = App.RootPage.BarYAxis;
            plotArea.Position = AxisPosition.Bottom;
            plotArea.Angle = -25;
            plotArea.FontSize = 10;
            plotArea.MinimumPadding = .1;
            plotArea.TextColor = OxyColors.DarkGray;

            model.Axes.Add(plotArea);

            //X Axis
            LinearAxis summaryX = App.RootPage.BarXAxis;
            summaryX.Position = AxisPosition.Left;

            model.Axes.Add(summaryX);

            // Allows one column per widthModifier units of width.
            int barCount = (int)(screenWidth / widthModifier);

            var barLabels = new List<string>();
            int i = 0;
            if (!this.IsNullOrEmpty())
            {
                foreach (var gs in this.OrderByDescending(v => v.Value.Value))
                {
                    // The check runs before the increment, so up to barCount + 1 labels are taken.
                    // For example, 400 wide with a modifier of 50 gives 8, so 9 columns are drawn.
                    if (i > barCount)
                        break;
                    i++;
                    barLabels.Add(gs.Value.Label);
                }
                // ColumnSeries matches on Label, so only stats whose labels were collected above
                // are plotted, in this ranked order.
                foreach (var columnSeries in ColumnSeries(barLabels))
                    model.Series.Add(columnSeries);

                plotArea.ItemsSource = barLabels;
                model.Title = title;
            }
            return model;
        }
    }
    #endregion
}
