/*
 * Code-behind for a tabbed summary page that lists games, players or locations, opens the filter
 * popup, sort menu and stats editors, and builds a play-count report. The first time it appears,
 * OnAppearing takes the shared filter model from application resources and creates a
 * SummaryPageViewModel; on every appearance it runs UpdateCommand to refresh. ShowOptions stores a
 * sort key in Application.Current.Properties, then clears BindingContext and calls OnAppearing
 * again so the list is rebuilt. Row taps pass the row's index to the stats pages through
 * application resources. ShowReport reads plays or games through DataExporter using the current
 * filter, counts them per game, player or location, and opens a modal ReportPage with text, CSV
 * and chart data.
 */
using System;
using System.Collections.Generic;

using PelveRa.ViewModels;
using PelveRa.Views.Popups;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.Extensions;
using PelveRa.DataExport;
using Xamarin.CommunityToolkit.UI.Views.Options;
using PelveRa.Report;
using PelveRa.DataImport;
using System.Linq;
using System.Text;
using OxyPlot;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummaryPage : TabbedPage
    {
        /// <summary>
        /// Which kind of entity the list is grouped by. ShowOptions uses it to decide which sort
        /// keys to offer, and ShowReport uses it to decide what the plays are counted against.
        /// </summary>
        public enum Grouping
        {
            /// <summary>
            /// Games is the first member, so it is the value 0 and the default for an unset
            /// ListType.
            /// </summary>
            Games, Players, Locations
        }

        /// <summary>
        /// The list's current grouping. This class only reads it: it decides which sort-key
        /// property is written and which count ShowReport builds. Any value other than Games or
        /// Players falls into the location branch of the report.
        /// </summary>
        public Grouping ListType { get; set; }

        /// <summary>
        /// Returns the MaterialDesignFont chevron glyph on every read and holds no state of its
        /// own.
        /// </summary>
        public string GameListActionIcon { get { return MaterialDesignFont.ChevronRight; } } 

        /// <summary>
        /// Assigned only in OnAppearing. ShowFilters passes it to the popup, and ShowReport reads
        /// its include flags and builds exporter parameters from it, so both need OnAppearing to
        /// have run first.
        /// </summary>
        PlayFilterViewModel filterModel;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A null BindingContext means either the first appearance or a rebuild requested by
            // ShowOptions. Only then are the filter model and a fresh view model created, so the
            // same view model is kept across ordinary return visits.
            if (BindingContext == null)
            {
                // The filter model is read from application-wide resources instead of being
                // created here. The direct cast throws InvalidCastException if that key holds
                // another type.
                filterModel = (PlayFilterViewModel)Application.Current.Resources["SummaryPageFilters"];

                // The binding context is set here, before the UpdateCommand call below, so the
                // cast there always finds a SummaryPageViewModel. UpdateCommand then runs on every
                // appearance with a null parameter.
                BindingContext = new SummaryPageViewModel();
            }

            ((SummaryPageViewModel)BindingContext).UpdateCommand.Execute(null);
        }

        private async void ShowFilters()
        {

            // AnimateClick returns a bool, and the popup opens only when it returns true.
            if (await this.FilterButton.AnimateClick())
            {
                // The popup is pushed modally onto the Shell navigation stack and gets the same
                // filter model that ShowReport later reads.
                await Shell.Current.Navigation.PushModalAsync(new PlayFilterPopupPage(filterModel));
            }
        }

        /// <summary>
        /// Handles a tap on a game row. e.Data carries the tapped item, and the cast below throws
        /// if it is not a GameListItemViewModel.
        /// </summary>
        private async void OnGameListItemSelected(object sender, Model.IDatabaseEventArgs e)
        {
            // Awaited so the highlight step finishes before the index is stored and the page
            // changes.
            await GameList.HighlightCell(e.Data);

            var gameListViewModel = (PelveRa.ViewModels.GameListItemViewModel)e.Data;

            // The row's position in the view model's Games collection is passed on, not the item
            // itself.
            var selectedIndex = ((SummaryPageViewModel)BindingContext).Games.IndexOf(gameListViewModel);

            // Stored before navigating, so the value is already in place when GameStatsPage is
            // shown.
            Application.Current.Resources["GameListSelectedIndex"] = selectedIndex;

            // The route string is the class name produced by nameof, with no query parameters.
            await Shell.Current.GoToAsync($"{nameof(Views.GameStatsPage)}");
        }

        /// <summary>
        /// Same flow as the game handler, but for player rows: highlight the row, find its index in
        /// Players, store it under PlayerListSelectedIndex, then open PlayerStatsPage.
        /// </summary>
        private async void OnPlayerListItemSelected(object sender, Model.IDatabaseEventArgs e)
        {
            await GameList.HighlightCell(e.Data);

            var listViewModel = (PelveRa.ViewModels.PlayerListItemViewModel)e.Data;

            var selectedIndex = ((SummaryPageViewModel)BindingContext).Players.IndexOf(listViewModel);

            Application.Current.Resources["PlayerListSelectedIndex"] = selectedIndex;

            await Shell.Current.GoToAsync($"{nameof(Views.PlayerStatsPage)}");
        }

        /// <summary>
        /// Same flow for location rows: the index in Locations is stored under
        /// LocationListSelectedIndex before LocationStatsPage opens.
        /// </summary>
        private async void OnLocationListItemSelected(object sender, Model.IDatabaseEventArgs e)
        {
            await GameList.HighlightCell(e.Data);

            var listViewModel = (PelveRa.ViewModels.LocationListItemViewModel)e.Data;

            var selectedIndex = ((SummaryPageViewModel)BindingContext).Locations.IndexOf(listViewModel);

            Application.Current.Resources["LocationListSelectedIndex"] = selectedIndex;

            await Shell.Current.GoToAsync($"{nameof(Views.LocationStatsPage)}");
        }

        /// <summary>
        /// Offers three stats editors and a sort submenu. Each choice is identified by comparing
        /// the returned text with the options array, so the labels shown and the labels compared
        /// come from the same strings.
        /// </summary>
        private async void ShowOptions()
        {
            await MoreOptionsButton.AnimateClick();

            var options = new string[] { "Game Stats", "Player Stats", "Location Stats", "Sort By..." };

            // DisplayActionSheet returns the tapped label. The check below treats both null and
            // the cancel label as no choice.
            var selection = await DisplayActionSheet("Choose Option", "Cancel", null, options);

            if (selection != null && selection != "Cancel")
            {
                if (selection == options[0])
                {
                    // The editor mode is passed in the Mode query parameter as the integer value
                    // of the StatsEditorViewModel.Modes member.
                    await Shell.Current.GoToAsync($"{nameof(Views.StatsEditorPage)}" + $"?Mode={ (int)StatsEditorViewModel.Modes.GameStats }");
                }
                else if (selection == options[1])
                {
                    await Shell.Current.GoToAsync($"{nameof(Views.StatsEditorPage)}" + $"?Mode={ (int)StatsEditorViewModel.Modes.PlayerStats }");
                }
                else if (selection == options[2])
                {
                    await Shell.Current.GoToAsync($"{nameof(Views.StatsEditorPage)}" + $"?Mode={ (int)StatsEditorViewModel.Modes.LocationStats }");
                }
                else if (selection == options[3])
                {
                    // Only the games list offers four sort keys. Players and locations offer
                    // Alphabetical alone, so for them any choice other than cancel writes the
                    // Title key.
                    string[] sortingOptions;

                    if (ListType == Grouping.Games)
                        sortingOptions = new string[] { "Alphabetical", "# of Plays", "Play Duration", "CollID" };
                    else
                        sortingOptions = new string[] { "Alphabetical" };

                    var sortSelection = await DisplayActionSheet("Sorting Options", "Cancel", null, sortingOptions);

                    if (sortSelection != null && sortSelection != "Cancel")
                    {
                        // The choice is written to Application.Current.Properties as the enum's
                        // int value, under a separate key for each grouping. Nothing is re-sorted
                        // in place here; the list is rebuilt below instead.
                        switch (ListType)
                        {
                            case Grouping.Games:

                                // If the returned text matches none of the four labels, nothing is
                                // written, but the rebuild below still runs.
                                if (sortSelection == sortingOptions[0])
                                {
                                    Application.Current.Properties["GameListSortKey"] = (int)GameFilterViewModel.SortKeys.Title;
                                }
                                else if (sortSelection == sortingOptions[1])
                                {
                                    Application.Current.Properties["GameListSortKey"] = (int)GameFilterViewModel.SortKeys.NumPlays;
                                }
                                else if (sortSelection == sortingOptions[2])
                                {
                                    Application.Current.Properties["GameListSortKey"] = (int)GameFilterViewModel.SortKeys.Duration;
                                }
                                else if (sortSelection == sortingOptions[3])
                                {
                                    Application.Current.Properties["GameListSortKey"] = (int)GameFilterViewModel.SortKeys.CollectionID;
                                }

                                break;
                            case Grouping.Players:
                                Application.Current.Properties["PlayerListSortKey"] = (int)PlayerFilterViewModel.SortKeys.Title;
                                break;
                            case Grouping.Locations:
                                Application.Current.Properties["LocationListSortKey"] = (int)LocationFilterViewModel.SortKeys.Title;
                                break;
                        }

                        // Clearing BindingContext makes OnAppearing take its first-appearance
                        // path: it creates a new SummaryPageViewModel and runs UpdateCommand, so
                        // the list is rebuilt under the new sort key without leaving the page.
                        BindingContext = null;

                        OnAppearing();
                    }

                }
            }
        }

        /// <summary>
        /// Decides whether ShowReport counts from plays or from games. For any other value,
        /// ShowReport does nothing after the permission check. This is a separate value from the
        /// FilterState stored in Application properties, which sets the exporter's filter
        /// parameters.
        /// </summary>
        public PlayFilterPopupPage.FilterStates FilterState { get; set; }

        /// <summary>
        /// Eleven colours, given as 32-bit ARGB values for OxyColor.FromUInt32 and handed to chart
        /// bars in turn. Entry n gets barCols[n % 11], so the twelfth bar reuses the first colour.
        /// </summary>
        List<uint> barCols = new List<uint> { 0xFF8C3A3A, 0xFF8C5F3A, 0xFF8C843A, 0xFF778C3A, 0xFF3A8C3A, 0xFF3A8C6B, 0xFF3A768C, 0xFF3A4D8C, 0xFF593A8C, 0xFF7E3A8C, 0xFF8C3A68 };

        /// <summary>
        /// Builds a play-count report grouped by ListType, using plays or games depending on
        /// FilterState, and shows it in a modal ReportPage.
        /// </summary>
        private async void ShowReport()
        {
            // The || short-circuits: premium users go straight through, and for everyone else
            // ShowGoPremium is called and the report continues only if it returns true.
            if ((App.IsUserPremium == true || Messages.ShowGoPremium(Messages.PremiumLockReport)))
            {
                await ReportButton.AnimateClick();

                // The report is built only when CheckPermission returns true.
                if (await FileService.CheckPermission())
                {
                    // The stored FilterState is read as text and parsed back into the enum.
                    // Enum.Parse throws if the text names no member.
                    var state = Enum.Parse(typeof(PlayFilterPopupPage.FilterStates), Application.Current.Properties["FilterState"].ToString());

                    // The exporter's filter parameters come from the shared filter model and the
                    // stored state parsed above.
                    var dataExporter = new DataExporter(filterModel.CreateFilterParameters((PlayFilterPopupPage.FilterStates)state));

                    // The branch is chosen by the page's FilterState property, not by the state
                    // parsed above.
                    if (FilterState == PlayFilterPopupPage.FilterStates.Plays)
                    {
                        var plays = await dataExporter.GetPlays();

                        // A null or empty result shows the No data alert instead of a report.
                        if (plays != null && plays.Count > 0)
                        {
                            // count becomes the subtitle total, dict maps each name to its count,
                            // textData and csvData hold the two output forms, and dataSeries holds
                            // the chart entries.
                            var count = 0;
                            var dict = new Dictionary<string, int>();
                            var textData = new StringBuilder();
                            var csvData = new StringBuilder();
                            List<Report.ReportDataSeries> dataSeries;
                            // This must be a struct, because its fields are assigned before it is
                            // ever initialised. Each Add therefore stores a copy, and reusing the
                            // variable does not change entries already added.
                            Report.ReportDataSeries dataSeriesEntry;

                            // If the stored BarChartMode text does not parse, no report is built
                            // and no message is shown.
                            if (Enum.TryParse(Application.Current.Properties["BarChartMode"].ToString(), out BarChartModes displayMode))
                            {
                                switch (ListType)
                                {
                                    case Grouping.Games:
                                        csvData.AppendLine("Game,Plays");
                                        dataSeries = new List<Report.ReportDataSeries>();

                                        foreach (var play in plays)
                                        {
                                            // Some plays arrive without a PlayList. Their extended
                                            // details are loaded first because the loop below
                                            // reads PlayList.
                                            if (play.PlayList == null)
                                            {
                                                await PelveRa.Model.PlayHelper.UpdatePlayExtendedDetails(play);
                                            }

                                            foreach (var item in play.PlayList)
                                            {
                                                // IncludeWP admits items with Score above 0,
                                                // IncludeLP admits items with Score 0 or below, and
                                                // IncludeBO admits every item of a play marked
                                                // IsBestOf. An item is counted once even if several
                                                // conditions hold. For example, with only IncludeWP
                                                // set, items scoring 3 and 0 add one count.
                                                if ((filterModel.IncludeWP && item.Score > 0)
                                                || (filterModel.IncludeLP && item.Score <= 0)
                                                || (filterModel.IncludeBO && play.IsBestOf))
                                                {
                                                    // Counts by game name: the first time a name is seen
                                                    // it is set to 1, and each later time it goes up by
                                                    // 1.
                                                    if (!dict.ContainsKey(item.GameName))
                                                        dict[item.GameName] = 1;
                                                    else
                                                        dict[item.GameName]++;

                                                    count++;
                                                }
                                            }
                                        }

                                        // Highest count first. Ties follow the dictionary's
                                        // enumeration order, which is not specified.
                                        var orderedCountGames = dict.OrderByDescending(x => x.Value);

                                        foreach (var game in orderedCountGames)
                                        {
                                            textData.AppendFormat("{0}: {1}\r\n", game.Key, game.Value);
                                            // The name is wrapped in double quotes so that a comma
                                            // inside it stays in one CSV field.
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", game.Key, game.Value);

                                            // In pie mode no series entries are added, so
                                            // ReportPage receives an empty list.
                                            if (displayMode != BarChartModes.Pie)
                                            {
                                                dataSeriesEntry.Title = game.Key;
                                                dataSeriesEntry.Value = game.Value;
                                                // dataSeries.Count is read before Add, so the first
                                                // bar uses barCols[0].
                                                dataSeriesEntry.Colour = OxyColor.FromUInt32(barCols[(dataSeries.Count % barCols.Count)]);

                                                dataSeries.Add(dataSeriesEntry);
                                            }
                                        }

                                        break;
                                    case Grouping.Players:

                                        foreach (var play in plays)
                                        {
                                            //Only load detailed data if we are going to need it
                                            if (play.PlayList == null)
                                            {
                                                await PelveRa.Model.PlayHelper.UpdatePlayExtendedDetails(play);
                                            }

                                            // Same include test as in the game branch, but here
                                            // the tally is kept per player.
                                            foreach (var item in play.PlayList)
                                            {
                                                if ((filterModel.IncludeWP && item.Score > 0)
                                                || (filterModel.IncludeLP && item.Score <= 0)
                                                || (filterModel.IncludeBO && play.IsBestOf))
                                                {

                                                    //Loop through all of the players in this play
                                                    foreach (var player in item.Players)
                                                    {
                                                        //If this player is not in the final stats list create a new one
                                                        if (!dict.ContainsKey(player.PlayerName))
                                                            dict[player.PlayerName] = 1;
                                                        else
                                                            dict[player.PlayerName]++;

                                                        // count goes up once per player, not once per item,
                                                        // so an included item with three players adds 3 to
                                                        // the total in the subtitle.
                                                        count++;
                                                    }
                                                }
                                            }
                                        }

                                        // The header is appended after the counting, which still
                                        // puts it first because csvData is empty until now.
                                        csvData.AppendLine("Player,Plays");
                                        var orderedCountPlayers = dict.OrderByDescending(x => x.Value);

                                        foreach (var player in orderedCountPlayers)
                                        {
                                            textData.AppendFormat("{0}: {1}\r\n", player.Key, player.Value);
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", player.Key, player.Value);
                                        }

                                        // Player and location reports pass an empty series list,
                                        // so no chart entries are added for them.
                                        dataSeries = new List<Report.ReportDataSeries>();
                                        break;
                                    // Every grouping other than Games and Players ends up here,
                                    // Locations included, and counts by each item's location name.
                                    default:

                                        foreach (var play in plays)
                                        {
                                            // Missing extended details are loaded before PlayList
                                            // is read.
                                            if (play.PlayList == null)
                                            {
                                                await PelveRa.Model.PlayHelper.UpdatePlayExtendedDetails(play);
                                            }

                                            foreach (var item in play.PlayList)
                                            {
                                                if ((filterModel.IncludeWP && item.Score > 0)
                                                || (filterModel.IncludeLP && item.Score <= 0)
                                                || (filterModel.IncludeBO && play.IsBestOf))
                                                {
                                                    // Counts by location name, adding 1 to the total for
                                                    // each included item.
                                                    if (!dict.ContainsKey(item.LocationName))
                                                        dict[item.LocationName] = 1;
                                                    else
                                                        dict[item.LocationName]++;

                                                    count++;
                                                }
                                            }
                                        }

                                        csvData.AppendLine("Location,Plays");
                                        var orderedCountLocations = dict.OrderByDescending(x => x.Value);

                                        foreach (var loc in orderedCountLocations)
                                        {
                                            textData.AppendFormat("{0}: {1}\r\n", loc.Key, loc.Value);
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", loc.Key, loc.Value);
                                        }

                                        dataSeries = new List<Report.ReportDataSeries>();
                                        break;
                                }

                                var resultsPage = new ReportPage();

                                resultsPage.Init("Play Summary", textData.ToString(), count + " Plays", csvData.ToString(), "Number of Plays", dataSeries, displayMode);

                                await Shell.Current.Navigation.PushModalAsync(resultsPage);
                            }
                        }
                        else
                        {
                            await Shell.Current.DisplayAlert("File Export", "No data.", "OK");
                        }
                    }
                    else if (FilterState == PlayFilterPopupPage.FilterStates.Games)
                    {
                        // Counts from game records instead of from plays.
                        var games = await dataExporter.GetGames();

                        if (games != null && games.Count > 0)
                        {
                            var count = 0;
                            var dict = new Dictionary<string, int>();
                            var textData = new StringBuilder();
                            var csvData = new StringBuilder();
                            List<Report.ReportDataSeries> dataSeries;
                            Report.ReportDataSeries dataSeriesEntry;

                            // As in the plays branch, an unparsable BarChartMode means no report
                            // is built.
                            if (Enum.TryParse(Application.Current.Properties["BarChartMode"].ToString(), out BarChartModes displayMode))
                            {
                                switch (ListType)
                                {
                                    // The include flags are not checked here; each game's NumPlays
                                    // is used as it is.
                                    case Grouping.Games:
                                        csvData.AppendLine("Game,Plays");
                                        dataSeries = new List<Report.ReportDataSeries>();

                                        // The game order and the subtitle's count both come from
                                        // NumPlays.
                                        var orderedCountGames = games.OrderByDescending(x => x.NumPlays);

                                        foreach (var game in orderedCountGames)
                                        {
                                            // For example, games with NumPlays 5 and 3 produce
                                            // lines in that order and the subtitle "8 Plays".
                                            count += game.NumPlays;
                                            textData.AppendFormat("{0}: {1}\r\n", game.Title, game.NumPlays);
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", game.Title, game.NumPlays);

                                            if (displayMode != BarChartModes.Pie)
                                            {
                                                dataSeriesEntry.Title = game.Title;
                                                dataSeriesEntry.Value = game.NumPlays;
                                                dataSeriesEntry.Colour = OxyColor.FromUInt32(barCols[(dataSeries.Count % barCols.Count)]);

                                                dataSeries.Add(dataSeriesEntry);
                                            }
                                        }

                                        break;
                                    case Grouping.Players:

                                        // Player counts here still come from plays fetched through
                                        // the same exporter and pass the same include test as in
                                        // the plays branch.
                                        var plays = await dataExporter.GetPlays();

                                        foreach (var play in plays)
                                        {
                                            //Only load detailed data if we are going to need it
                                            if (play.PlayList == null)
                                            {
                                                await PelveRa.Model.PlayHelper.UpdatePlayExtendedDetails(play);
                                            }

                                            foreach (var item in play.PlayList)
                                            {
                                                if ((filterModel.IncludeWP && item.Score > 0)
                                                || (filterModel.IncludeLP && item.Score <= 0)
                                                || (filterModel.IncludeBO && play.IsBestOf))
                                                {

                                                    //Loop through all of the players in this play
                                                    foreach (var player in item.Players)
                                                    {
                                                        //If this player is not in the final stats list create a new one
                                                        if (!dict.ContainsKey(player.PlayerName))
                                                            dict[player.PlayerName] = 1;
                                                        else
                                                            dict[player.PlayerName]++;

                                                        count++;
                                                    }
                                                }
                                            }
                                        }

                                        csvData.AppendLine("Player,Plays");
                                        var orderedCountPlayers = dict.OrderByDescending(x => x.Value);

                                        foreach (var player in orderedCountPlayers)
                                        {
                                            textData.AppendFormat("{0}: {1}\r\n", player.Key, player.Value);
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", player.Key, player.Value);
                                        }

                                        dataSeries = new List<Report.ReportDataSeries>();
                                        break;
                                    default:

                                        // Named localPlays because all sections of a switch share
                                        // one declaration space, and plays is already declared in
                                        // the Players section.
                                        var localPlays = await dataExporter.GetPlays();

                                        foreach (var play in localPlays)
                                        {
                                            // As in the player branch, a missing PlayList is
                                            // loaded first.
                                            if (play.PlayList == null)
                                            {
                                                await PelveRa.Model.PlayHelper.UpdatePlayExtendedDetails(play);
                                            }

                                            foreach (var item in play.PlayList)
                                            {
                                                // The same three-flag include test as elsewhere,
                                                // applied before counting by location.
                                                if ((filterModel.IncludeWP && item.Score > 0)
                                                || (filterModel.IncludeLP && item.Score <= 0)
                                                || (filterModel.IncludeBO && play.IsBestOf))
                                                {
                                                    if (!dict.ContainsKey(item.LocationName))
                                                        dict[item.LocationName] = 1;
                                                    else
                                                        dict[item.LocationName]++;

                                                    count++;
                                                }
                                            }
                                        }

                                        csvData.AppendLine("Location,Plays");
                                        var orderedCountLocations = dict.OrderByDescending(x => x.Value);

                                        foreach (var loc in orderedCountLocations)
                                        {
                                            textData.AppendFormat("{0}: {1}\r\n", loc.Key, loc.Value);
                                            csvData.AppendFormat("\"{0}\",{1}\r\n", loc.Key, loc.Value);
                                        }

                                        dataSeries = new List<Report.ReportDataSeries>();
                                        break;
                                }

                                // The report page is built the same way in both FilterState
                                // branches.
                                var resultsPage = new ReportPage();

                                // Init receives the title, the body text, the count caption, the
                                // CSV text, a value label, the series list and the chart mode. The
                                // page is pushed only after Init has run.
                                resultsPage.Init("Play Summary", textData.ToString(), count + " Plays", csvData.ToString(), "Number of Plays", dataSeries, displayMode);

                                await Shell.Current.Navigation.PushModalAsync(resultsPage);
                            }
                        }
                        else
                        {
                            // Shown when GetGames returns null or an empty list.
                            await Shell.Current.DisplayAlert("File Export", "No data.", "OK");
                        }
                    }
                }
            }
        }
    }
}
