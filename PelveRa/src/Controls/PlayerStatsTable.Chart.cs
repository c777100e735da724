/*
 * Fills a player statistics table and its win-percentage chart from a list of stat rows and score
 * sheets, and handles the taps and menu choices that change or leave the view. Initialise stores
 * the rows, pushes the score sheets and best values down to every row and child row, calls
 * CreateChart, then sorts rows and children on the main thread by the current orderBy. CreateChart
 * ends with no chart (sometimes with a high score label), a pie of win shares, or a bar chart when
 * the shares add up to more than 100. A null VictoryCountPieChart after that is what tells
 * chart_Tapped to open the bar chart rather than the pie. The view-by menu and the combine-roles
 * checkbox reload data through Initialise calls picked by whether a game, a play or only score
 * sheets are present, and row taps open a player's summary page.
 */
using PelveRa.Controls.Charts;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
    public partial class PlayerStatsTable : ContentView
    {
        /// <summary>
        /// Binds the control to itself, spreads the shared score sheets onto every row and child
        /// row, draws the chart and queues the sorted list. Any exception is caught and logged, so
        /// a failure here leaves whatever visibility state was set before it.
        /// </summary>
        private void Initialise(List<PlayerGameStats> Stats, List<ScoreSheet> scoreSheets, bool hasRoles, string[] viewBy)
        {
            try
            {
                this.ViewBy = viewBy;
                // With no score sheets there is nothing to show: the loader stops, the list hides
                // and only the no-plays label is visible.
                if (scoreSheets.IsNullOrEmpty())
                {
                    chartLoader.IsRunning = false;
                    this.stackGroupStats.IsVisible = false;
                    this.lblNoPlays.IsVisible = true;
                    return;
                }
                
                // The list stays hidden while the rows are rebuilt and is shown again only at the
                // end of the try block.
                chartLoader.IsRunning = false;
                this.stackGroupStats.IsVisible = false;
                lblNoPlays.IsVisible = false;
                this.Stats = Stats;
                this.ScoreSheets = scoreSheets;
                this.hasChildren = hasRoles;
                // Bindings resolve against this control's own properties, so the notifications
                // below refresh the derived values that depend on the fields just assigned.
                this.BindingContext = this;
                OnPropertyChanged("IsGroup");
                OnPropertyChanged("ShowWinStats");
                OnPropertyChanged("HasPoints");
                OnPropertyChanged("ShowGroupBest");
                
                if (!this.Stats.IsNullOrEmpty())
                {
                    // The loader runs only while rows exist; CreateChart stops it again on every
                    // path it returns by.
                    chartLoader.IsRunning = true;
                    foreach(var s in this.Stats)
                    {
                        s.ScoreSheets = this.ScoreSheets;
                        // Outside a group a row's overall best is just its own best, so both best
                        // columns show the same value.
                        if (!this.IsGroup)
                            s.OverallBest = s.Best;
                        s.OnPropertyChanged("ShowGroupBest");
                        s.OnPropertyChanged("ShowWinStats");
                        s.OnPropertyChanged("HasPoints");
                        // Each row holds child rows, which get the same score sheets, best value
                        // and notifications as their parent.
                        foreach(var c in s)
                        {
                            c.ScoreSheets = this.ScoreSheets;
                            if (!this.IsGroup)
                                c.OverallBest = c.Best;
                            c.OnPropertyChanged("ShowGroupBest");
                            c.OnPropertyChanged("ShowWinStats");
                            c.OnPropertyChanged("HasPoints");
                        }
                    }
                }
                
                // Pluralises by count, e.g. 1 gives "1 player" and 3 gives "3 players".
                this.lblGroupPlayers.Text = $"{this.Stats.Count} player";
                if (this.Stats.Count > 1)
                    this.lblGroupPlayers.Text += "s";
                // The chart is built synchronously here, before the list sorting that is queued
                // below.
                this.CreateChart();
                // Sorting and binding run on the main thread because ItemsSource drives the
                // visible list.
                this.Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    // An empty row list is bound as is, since there is nothing to sort.
                    if (this.Stats.IsNullOrEmpty())
                        this.stackGroupStats.ItemsSource = this.Stats;
                    else
                        switch(this.orderBy)
                        {
                            // Each case sorts the children inside every row with a comparison on
                            // one key and binds the top-level rows ordered by that same key; the
                            // Desc cases swap x and y to reverse the order. An orderBy value with
                            // no case leaves ItemsSource unchanged.
                            case enOrderBy.PlayCount:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.PlayCount.CompareTo(y.PlayCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.PlayCount);
                                break;
                            case enOrderBy.PlayCountDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.PlayCount.CompareTo(x.PlayCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.PlayCount);
                                break;
                            case enOrderBy.NameDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.StatName.CompareTo(x.StatName); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.StatName);
                                break;
                            case enOrderBy.Name:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.StatName.CompareTo(y.StatName); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.StatName);
                                break;
                            case enOrderBy.WinPct:
                                this.orderBy = enOrderBy.WinPct;
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.WinPercentage.CompareTo(y.WinPercentage); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.WinPercentage);
                                break;
                            case enOrderBy.WinPctDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.WinPercentage.CompareTo(x.WinPercentage); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.WinPercentage);
                                break;
                            case enOrderBy.WinCount:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.WinCount.CompareTo(y.WinCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.WinCount);
                                break;
                            case enOrderBy.WinCountDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.WinCount.CompareTo(x.WinCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.WinCount);
                                break;
                            case enOrderBy.LossCount:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.LossCount.CompareTo(y.LossCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.LossCount);
                                break;
                            case enOrderBy.LossCountDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.LossCount.CompareTo(x.LossCount); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.LossCount);
                                break;
                            case enOrderBy.AvgHeader:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.AverageScore.CompareTo(y.AverageScore); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.AverageScore);
                                break;
                            case enOrderBy.AvgHeaderDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.AverageScore.CompareTo(x.AverageScore); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.AverageScore);
                                break;
                            case enOrderBy.GBHeader:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.Best.CompareTo(y.Best); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.Best);
                                break;
                            case enOrderBy.GBHeaderDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.Best.CompareTo(x.Best); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.Best);
                                break;
                            case enOrderBy.PBHeader:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return x.OverallBest.CompareTo(y.OverallBest); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderBy(s => s.OverallBest);
                                break;
                            case enOrderBy.PBHeaderDesc:
                                foreach (PlayerGameStats s in this.Stats)
                                    s.Sort((x, y) => { return y.OverallBest.CompareTo(x.OverallBest); });
                                this.stackGroupStats.ItemsSource = this.Stats.OrderByDescending(s => s.OverallBest);
                                break;

                        }
                });
                // Shown right after the sort is queued, so the list becomes visible even if its
                // items are bound a moment later.
                this.stackGroupStats.IsVisible = true;
            }
            catch (Exception ex)
            {
                // Any exception above is logged here instead of reaching the caller.
                Log.WriteError(ex, true);
            }
        }
        
        /// <summary>
        /// Picks and builds the chart from the score sheets and rows, storing the pie data in
        /// VictoryCountPieChart or setting it to null when a bar chart is used.
        /// </summary>
        private void CreateChart()
        {
            // Hidden first so it only shows on the no-winner path below.
            this.lblHighScore.IsVisible = false;

            // don't display a chart if there are no victories to display
            if (!this.ScoreSheets.Any(ss => ss.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner))
            {
                chartLoader.IsRunning = false;
                this.chartPlayerVictories.IsVisible = false;
                this.legendPlayerVictories.IsVisible = false;
                // Single-score sheets with no winner get the highest HighScore across all rows
                // instead of a chart.
                if (this.ScoreSheets.Any(ss => ss.SingleScore) && !this.Stats.IsNullOrEmpty())
                {
                    this.lblHighScore.IsVisible = true;
                    this.lblHighScore.Text = this.Stats.Max(s => s.HighScore).ToString();

                }
                return;
            }
            // create a set of data for the doughnut chart
            VictoryCountPieChart = new List<PieSlice>();

            
            // Index into App.colors, wrapping to zero when it runs past the end so colours repeat
            // rather than overflow.
            int i = 0;
            double TotalPercentage = 0;
            // slice for each player
            if (this.ScoreSheets.Any(ss => !ss.IsCoop))
            {

                // Competitive mode: one slice per row, sized by its win percentage, as soon as any
                // sheet is not co-op.
                foreach (var ps in Stats)
                {
                    // Rows that never won get no slice and add nothing to the total.
                    if (ps.WinPercentage == 0)
                        continue;

                    // The running total decides below whether a pie still fits; shared or tied
                    // wins can push it past 100.
                    TotalPercentage += ps.WinPercentage;

                    var PieName = ps.StatName;
                    if (i >= App.colors.Length)
                        i = 0;
                    var color = App.colors[i];
                    var slice = new PieSlice(PieName, ps.WinPercentage) { Fill = color.ToOxyColour() };
                    i++;
                    VictoryCountPieChart.Add(slice);
                }
            }
            else
            {
                // Co-op shares are two parts of one whole, so the total is fixed at 100 and the
                // pie branch is always taken.
                TotalPercentage = 100;
                // add a slice each for the Game and Players
                int plays = 0;
                int wins = 0;
                if (this.IsGroup)
                {
                    foreach (var ps in this.Stats)
                    {
                        plays += ps.PlayCount;
                        wins += ps.WinCount;
                    }
                }
                else if (this.game != null && this.game.CoopWinStats != null)
                {
                    if (this.game.CoopWinStats.TryGetValue("Win", out GameStat s))
                    {
                        wins = (int)s.Value.Value;
                        plays = wins;
                    }
                    if (this.game.CoopWinStats.TryGetValue("Lose", out GameStat d))
                        plays = wins + (int)d.Value.Value;
                }

                // For a group the shares come from summed PlayCount and WinCount across all rows;
                // otherwise from the game's "Win" and "Lose" coop stats, where plays is wins plus
                // losses. Example: 3 wins and 5 losses gives 3/8 = 37.5%, rounded to 38. If plays
                // is zero there is nothing to split, so no chart is shown.
                if (plays == 0)
                {
                    chartLoader.IsRunning = false;
                    this.chartPlayerVictories.IsVisible = false;
                    this.legendPlayerVictories.IsVisible = false;
                    return;
                }
                // Math.Round uses round-half-to-even by default, so 1 win in 8 plays gives 12.5,
                // which rounds to 12, and "The Game" gets 88.
                double gamePctg = Math.Round((wins / (double)plays) * 100,0);
                // A zero share gets no slice, so a co-op record with no wins draws only "The
                // Game".
                if (gamePctg > 0)
                {
                    if (i >= App.colors.Length)
                        i = 0;
                    var color = App.colors[i];
                    var slice = new PieSlice("Players", gamePctg) { Fill = color.ToOxyColour() };
                    i++;
                    VictoryCountPieChart.Add(slice);
                }
                double pyrGamePctg = 100 - gamePctg;
                // Likewise a 100 percent share, such as 4 wins from 4 plays, draws only "Players".
                if (gamePctg < 100)
                {
                    if (i >= App.colors.Length)
                        i = 0;
                    var color = App.colors[i];
                    var slice = new PieSlice("The Game", pyrGamePctg) { Fill = color.ToOxyColour() };
                    VictoryCountPieChart.Add(slice);
                }
            }


            // A pie draws each slice as a share of the sum, so two rows at 60 percent would each
            // appear as half; past 100 a bar chart shows the raw percentages instead.
            if (TotalPercentage > 100)
            {
                // Nulling the pie data is how chart_Tapped later knows to rebuild the bar chart
                // rather than a pie.
                this.VictoryCountPieChart = null;
                this.legendPlayerVictories.IsVisible = false;
                this.chartPlayerVictories.IsVisible = true;
                this.chartPlayerVictories.Model = App.RootPage.BarModel("", 11);
                var yAxis = App.RootPage.BarYAxis;
                this.chartPlayerVictories.Model.Axes.Add(yAxis);
                this.chartPlayerVictories.Model.Axes.Add(App.RootPage.BarXAxis);
                List<string> names = new List<string>();
                var bar = new BarSeries
                {
                    Title = "Count",
                    LabelFormatString = "{0:}%",
                    LabelMargin = 5,
                    StrokeThickness = 0
                };
                int count = 0;
                // Category indexes count down from split, so the highest win percentage gets the
                // largest index. With 3 rows split is 2 and items get 2, 1 and 0; with 10 rows
                // split is 7 and only the first 8 are drawn.
                int split = Math.Min(7, this.Stats.Count - 1);
                foreach (var stat in this.Stats.OrderByDescending(s => s.WinPercentage))
                {
                    // The small chart is capped at 8 bars, the highest win percentages first.
                    if (count >= 8)
                        break;
                    var name = stat.StatName;
                    // Long names are cut to 17 characters plus "..." to fit the axis.
                    if (name.Length > App.MAX_AXIS_LABEL_LENGTH)
                        name = name.Substring(0, 17) + "...";
                    names.Add(name);
                    // The item's category is split minus its position in the names list, counting
                    // down from the top row.
                    bar.Items.Add(new BarItem(stat.WinPercentage, split - names.IndexOf(name)));
                    count++;
                }
                // Reversing the names puts the label for category 0 first, matching the lowest bar
                // from the countdown above.
                names.Reverse();
                this.chartPlayerVictories.Model.Series.Add(bar);
                this.chartPlayerVictories.WidthRequest = 250;
                yAxis.ItemsSource = names;
                this.chartPlayerVictories.HeightRequest = 100;
                this.chartPlayerVictories.Model.InvalidatePlot(true);
            }
            else
            {
                // Pie branch: the series is built from the slices, the legend is refreshed from
                // the same series, and the chart is kept at a fixed 100 by 100.
                this.chartPlayerVictories.IsVisible = true;
                var series = App.RootPage.PieSeries(this.VictoryCountPieChart);
                this.chartPlayerVictories.Model = App.RootPage.PieModel("", 11);
                this.legendPlayerVictories.Refresh(series, 9, false);
                this.legendPlayerVictories.IsVisible = true;
                this.chartPlayerVictories.Model.Series.Add(series);
                this.chartPlayerVictories.Model.PlotMargins = new OxyThickness(3);
                this.chartPlayerVictories.WidthRequest = 100;
                this.chartPlayerVictories.HeightRequest = 100;
            }
            // Reached by both chart branches, so the loader started in Initialise stops here as
            // well.
            chartLoader.IsRunning = false;
        }
        
        /// <summary>
        /// Opens an enlarged copy of whichever chart CreateChart drew, built fresh rather than
        /// reusing the small chart's model.
        /// </summary>
        async void chart_Tapped(object sender, EventArgs e)
        {
            // Pie data is present only when CreateChart took the pie branch.
            if (this.VictoryCountPieChart != null)
            {
                var series = App.RootPage.PieSeries(this.VictoryCountPieChart);
                await this.Navigation.PushAsync(new LargeChart("Win Percentage", series), false);
            }
            else if (this.chartPlayerVictories.Model is ViewResolvingPlotModel)
            {
                // The large bar chart shows every row with no cap of 8, sorted ascending so each
                // bar's category index equals its position and matches the label at that position.
                var chartModel = App.RootPage.BarModel("Win Percentage", 11);
                var yAxis = App.RootPage.BarYAxis;
                chartModel.Axes.Add(yAxis);
                chartModel.Axes.Add(App.RootPage.BarXAxis);
                
                List<string> names = new List<string>();
                var bar = new BarSeries
                {
                    Title = "Count",
                    LabelFormatString = "{0:}%",
                    LabelMargin = 5,
                    StrokeThickness = 0
                };
                foreach (var stat in this.Stats.OrderBy(s => s.WinPercentage))
                {
                    var name = stat.StatName;
                    if (name.Length > App.MAX_AXIS_LABEL_LENGTH)
                        name = name.Substring(0, 17) + "...";
                    names.Add(name);
                    // The ascending order with index equal to position gives the same layout as
                    // the small chart's countdown with reversed names.
                    bar.Items.Add(new BarItem(stat.WinPercentage, names.IndexOf(name)));
                }
                chartModel.Series.Add(bar);
                yAxis.ItemsSource = names;
                await Navigation.PushAsync(new LargeChart(chartModel), false);
            }

        }
        /// <summary>
        /// Looks the player up by name and opens their summary page; a name with no matching player
        /// does nothing.
        /// </summary>
        async Task OpenPlayerStats(string playerName)
        {
            var player = App.Database.GetPlayer(playerName);
            if (player != null)
                await this.Navigation.PushAsync(new SummaryPage(player), false);
        }
        /// <summary>
        /// Handles a tap on a row whose gesture parameter is the row's stats object; anything else
        /// is ignored.
        /// </summary>
        async void PlayerRow_Tapped(object sender, EventArgs e)
        {
            try
            {
                var parameter = (e as TappedEventArgs);
                if (parameter != null)
                {
                    // A row with a parent name opens the parent's page, otherwise the page for its
                    // own name.
                    var stat = parameter.Parameter as PlayerGameStats;
                    if (stat != null)
                        await OpenPlayerStats(!string.IsNullOrEmpty(stat.ParentStatName) ? stat.ParentStatName : stat.StatName);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
        /// <summary>
        /// Lets the user switch between the ViewBy options. The data is reloaded only when the
        /// choice moves between the "Players" and "Roles" families; within a family only
        /// ShowChildren changes.
        /// </summary>
        async void btnViewBy_Clicked(object sender, EventArgs e)
        {
            string action = await App.RootPage.DisplayActionSheet("View By", "Cancel", null, this.ViewBy);
            // Picking the current option again returns early, leaving the button text untouched.
            if (string.Equals(action, this.CurrentType))
                return;
            if (action != null && action != "Cancel")
            {
                if (action.StartsWith("Players"))
                {
                    // Only the combined options show child rows under each player.
                    if (action == "Players+Games" || action == "Players+Roles")
                        this.ShowChildren = true;
                    else this.ShowChildren = false;
                    // Switching between "Players" and "Players+Games", for example, skips the
                    // reload because the rows are already grouped by player.
                    if (!this.CurrentType.StartsWith("Players"))
                    {
                        // The reload call is chosen by context: a game with its filters first,
                        // then a single play, then only the score sheets and play count.
                        if (this.game != null)
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.ScoreSheets, this.game, this.ViewBy, getData, this.filterTags, this.filterExpansions, this.filterPlayerCounts);
                        }
                        else if (this.Play != null)
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.Play, Plays, this.ViewBy, getData);
                        }
                        else
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.ScoreSheets, this.ViewBy, getData, PlayCount);
                        }
                    }
                }
                else if (action.StartsWith("Roles"))
                {
                    if (action == "Roles+Players")
                        this.ShowChildren = true;
                    else this.ShowChildren = false;
                    if (!this.CurrentType.StartsWith("Roles"))
                    {
                        if (this.game != null)
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.ScoreSheets, this.game, this.ViewBy, getData, this.filterTags, this.filterExpansions, this.filterPlayerCounts);
                        }
                        else if (this.Play != null)
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.Play, Plays, this.ViewBy, getData);
                        }
                        else
                        {
                            await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.ScoreSheets, this.ViewBy, getData, this.PlayCount);
                        }
                    }
                }
                // Updated after any reload has finished, so during the reload CurrentType still
                // names the old view.
                this.CurrentType = action;
            }
            // Also runs after Cancel or a dismissed sheet, so the button always shows the current
            // view.
            this.btnViewBy.Text = "View By: " + this.CurrentType;
        }
        
        /// <summary>
        /// Reloads the current view family whenever the combine-roles checkbox changes, choosing
        /// the reload call by the same game, play or score-sheet order as the view-by menu.
        /// </summary>
        async void combineRoles_CheckChanged(object sender, CheckedChangedEventArgs e)
        {
            // The flag is toggled instead of read from the event, so it stays right only while it
            // starts in step with the checkbox; it is flipped before the reload starts.
            this.combineRoles = !this.combineRoles;
            // A CurrentType starting with neither prefix changes the flag but reloads nothing.
            if (this.CurrentType.StartsWith("Players"))
            {
                if (this.game != null)
                    await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.ScoreSheets, this.game, this.ViewBy, getData, this.filterTags, this.filterExpansions, this.filterPlayerCounts);
                else if (this.Play != null)
                    await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.Play, Plays, this.ViewBy, getData);
                else
                    await this.Initialise(DatabaseBase.enPlayerStats.ByPlayer, this.ScoreSheets, this.ViewBy, getData, this.PlayCount);
            }
            else if (this.CurrentType.StartsWith("Roles"))
            {
                if (this.game != null)
                    await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.ScoreSheets, this.game, this.ViewBy, getData, this.filterTags, this.filterExpansions, this.filterPlayerCounts);
                else if (this.Play != null)
                    await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.Play, Plays, this.ViewBy, getData);
                else
                    await this.Initialise(DatabaseBase.enPlayerStats.ByRole, this.ScoreSheets, this.ViewBy, getData, this.PlayCount);
            }
        }
        /// <summary>
        /// Opens the same summary page as a row tap, for taps on items of the stats list; the
        /// parent name is used when the item has one.
        /// </summary>
        async void stackGroupStats_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                var stat = e.Item as PlayerGameStats;
                if (stat != null)
                    await OpenPlayerStats(!string.IsNullOrEmpty(stat.ParentStatName) ? stat.ParentStatName : stat.StatName);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
    }
}
