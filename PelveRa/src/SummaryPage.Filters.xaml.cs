/*
 * Holds the summary page's share export, filter buttons and date navigation, all working on the
 * shared Summary state. ShareFile asks for a date range, gathers the summary player's plays in
 * that range along with the locations, games, expansions, tags, players and groups they reference,
 * and writes them as a share backup to a fixed path before opening the platform share sheet. The
 * filter handlers create missing filter state on Summary and then pass it to the selection pages
 * they push. The date handlers step or pick the selected year, month or custom range, bounded by
 * the earliest recorded date and the current date.
 */
using PelveRa.Controls.Charts;
using PelveRa.Data;
using PelveRa.Popups;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class SummaryPage : TabbedPage
    {
        private async Task ShareFile()
        {
            try
            {
                // Any popup result other than a DateRange, such as a dismissal, reaches the
                // default case and returns without writing a file.
                var result = await this.Navigation.ShowPopupAsync(new ShareDateOptions(Summary.SelectedDate, Summary.SelectedDateTo, Summary.EarliestDate.Year));
                var startDate = Summary.EarliestDate;
                var endDate = DateTime.Now.AddDays(1);
                switch (result)
                {
                    case DateRange range:
                        // DateTime.MinValue marks an unset bound: the start falls back to the
                        // earliest date and the end to now. If the end is not after the start, it
                        // becomes one day later, so a range starting and ending on the same day is
                        // widened to a one-day window.
                        if (range.StartDate == DateTime.MinValue)
                            range.StartDate = Summary.EarliestDate;
                        startDate = range.StartDate;

                        if (range.EndDate == DateTime.MinValue)
                            range.EndDate = DateTime.Now;
                        if (range.EndDate <= range.StartDate)
                            range.EndDate = range.StartDate.AddDays(1);
                        endDate = range.EndDate;
                        break;
                    default:
                        return;
                }

                var backup = new Data.Backup();
                // The summary's own player is seeded first, so it is exported even when no play
                // score names it.
                var players = new List<Player> { Summary.Player };
                var plays = App.Database.GetPlaysByPlayer(Summary.Player.ID, null, startDate, endDate);
                var locations = new List<Location>();
                var games = new List<Game>();
                var groupList = new List<ObjectGroup>();
                var tags = new List<Tag>();
                // Each play must load its data before its Location, Game, PlayerScores and
                // ExpansionPlays are read. Locations and players are de-duplicated by name
                // ignoring case. Games match on a positive BGGID or on title ignoring case. Tags
                // match on exact, case-sensitive name.
                foreach (Play play in plays)
                {
                    await play.LoadDataAsync();
                    if (play.Location != null && !locations.Any(l => l.Name.Equals(play.Location.Name, StringComparison.OrdinalIgnoreCase)))
                        locations.Add(play.Location);
                    if (play.Game != null && !games.Any(g => (g.BGGID > 0 && g.BGGID == play.Game.BGGID) || g.Title.Equals(play.Game.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Game data, and with it GameTags, is loaded only the first time a game is
                        // added, so repeat plays of the same game skip both the load and the tag
                        // scan.
                        await play.Game.LoadDataAsync();
                        games.Add(play.Game);
                        foreach(var gameTag in play.Game.GameTags)
                        {
                            if (!tags.Any(t => t.Name == gameTag.Name))
                                tags.Add(gameTag);
                        }
                    }
                    if (!play.PlayerScores.IsNullOrEmpty())
                    {
                        foreach (PlayerScore ps in play.PlayerScores)
                        {
                            if (ps.Player != null && !players.Any(p => p.Name.Equals(ps.Player.Name, StringComparison.OrdinalIgnoreCase)))
                                players.Add(ps.Player);
                        }
                    }
                    // Groups are appended for every play that has a game, not just for the first
                    // play of that game, so the list can hold the same group more than once.
                    if (play.Game != null)
                        groupList.AddRange(App.Database.GetGroupsByGame(play.Game.ID));

                    if (!play.ExpansionPlays.IsNullOrEmpty())
                    {
                        foreach (ExpansionPlay ep in play.ExpansionPlays)
                        {
                            // Expansions use the same game key as base games, and their groups are
                            // fetched only when the expansion is new. Their data is loaded
                            // synchronously here.
                            if (!games.Any(g => (g.BGGID > 0 && g.BGGID == ep.Game.BGGID) || g.Title.Equals(ep.Game.Title, StringComparison.OrdinalIgnoreCase)))
                            {
                                ep.Game.LoadData();
                                groupList.AddRange(App.Database.GetGroupsByGame(ep.Game.ID));
                                games.Add(ep.Game);
                            }
                        }
                    }
                }

                string filePath = Constants.SharePath;

                // Achievements are cleared after Create and the type is set to Share, so the
                // serialized file carries only the gathered records, marked as a share.
                await backup.Create(null, players, locations, games, plays, groupList, tags);
                backup.Achievements.Clear();
                backup.Type = Backup.enType.Share;
                // File.CreateText overwrites any earlier file at the share path. The using block
                // closes the writer before sharing, so the share sheet sees the complete JSON.
                using (StreamWriter file = File.CreateText(filePath))
                {
                    Settings.JsonSerializer.Serialize(file, backup, backup.GetType());
                }

                await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest
                {
                    Title = "Create Share File",
                    File = new ShareFile(filePath)
                });
            }
            catch (PermissionException pex)
            {
                // A permission failure is reported to the user. Every other exception is only
                // logged, and no message is shown.
                await App.RootPage.DisplayAlert("Permission Denied", "Share file cannot be saved because permission was denied.\n" + pex.Message, "OK");
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        async void Filter_Clicked(object sender, EventArgs e)
        {
            // When no filter exists, one is created that matches any player and has an empty
            // selection. The same object is then handed to the selection page.
            if (Summary.PlayerFilter == null)
                Summary.PlayerFilter = new PlayerFilter { Type = PlayerFilter.enType.Any, SelectedPlayers = new List<Player>() };
            PlayerMultiSelectPage playerPage = new PlayerMultiSelectPage(Summary.PlayerFilter);
            await this.Navigation.PushAsync(playerPage, false);
        }

        async void TagFilter_Clicked(object sender, EventArgs e)
        {
            if (Summary.FilteredTags == null)
                Summary.FilteredTags = new List<Tag>();
            // A new tag page is built on each click. The Any/All choice is carried over from the
            // previous instance and defaults to Any the first time.
            var anyAll = TagListPage.enAnyAll.Any;
            if (tagListPage != null)
                anyAll = tagListPage.AnyAll;
            tagListPage = new TagListPage(Summary.FilteredTags);
            tagListPage.AnyAll = anyAll;
            await this.Navigation.PushAsync(tagListPage, false);
        }

        async void PlayerCountFilter_Clicked(object sender, EventArgs e)
        {
            // The player count options are read from the database only once. Later clicks reuse
            // the same list. A count of 3 is shown as "3 player".
            if (Summary.FilterPlayerCounts == null)
            {
                Summary.FilterPlayerCounts = new List<FilterItem>();
                var player_counts_query = App.Database.GetPlayerCounts();
                foreach (Play row in player_counts_query)
                {
                    Summary.FilterPlayerCounts.Add(new FilterItem(row.PlayerCount.ToString()) { DisplayName = row.PlayerCount.ToString() + " player" });
                }
            }
            playerCountFilterScreen = new TypeFilter(Summary.FilterPlayerCounts);
            await this.Navigation.PushAsync(playerCountFilterScreen);
        }

        async void MostWins_Tapped(object sender, EventArgs e)
        {
            // The stats page receives the filter's sorted player IDs when they exist. Otherwise
            // Summary.PlayerIDs are sorted ascending and comma-joined, so 7, 2, 5 becomes "2,5,7".
            if (Summary.PlayerFilter != null && !Summary.PlayerFilter.SortedPlayerIDs.IsNullOrEmpty())
                await this.Navigation.PushAsync(new GroupStatsPage(Summary.PlayerFilter.SortedPlayerIDs, Summary.PlayIDs), false);
            else
                await this.Navigation.PushAsync(new GroupStatsPage(string.Join(",", Summary.PlayerIDs.OrderBy(i => i)), Summary.PlayIDs), false);
        }

        private void FilterExpand_Clicked(object sender, EventArgs e)
        {
            // Both filter panels share one visibility, toggled from pnlFilters, and both expand
            // icons are switched to match it.
            pnlFilters.IsVisible = pnlFilters1.IsVisible = !pnlFilters.IsVisible;
            if (pnlFilters.IsVisible)
            {
                expandImg.Source = "collapse.png";
                expandImg1.Source = "collapse.png";
            }
            else
            {
                expandImg.Source = "expand.png";
                expandImg1.Source = "expand.png";
            }
        }

        private void DatePrev_Clicked(object sender, EventArgs e)
        {
            // Stepping back stops at the earliest year or month. The month check compares
            // first-of-month values, so the day is ignored. For example, with the earliest date on
            // March 20 and the selection on April 2 of the same year, April 1 is later than March
            // 1, so the selection moves to March 2. Other options do nothing here.
            switch (Summary.SelectedDateOption)
            {
                case "Year":
                    if (Summary.SelectedDate.Year > Summary.EarliestDate.Year)
                    {
                        Summary.SelectedDate = Summary.SelectedDate.AddYears(-1);
                        Summary.OnPropertyChanged("DateDisplay");
                    }
                    break;
                case "Month":
                    if (new DateTime(Summary.SelectedDate.Year, Summary.SelectedDate.Month, 1) > new DateTime(Summary.EarliestDate.Year, Summary.EarliestDate.Month, 1))
                    {
                        Summary.SelectedDate = Summary.SelectedDate.AddMonths(-1);
                        Summary.OnPropertyChanged("DateDisplay");
                    }
                    break;
            }
        }

        private void DateNext_Clicked(object sender, EventArgs e)
        {
            // This mirrors DatePrev_Clicked, but the upper bound is the current year or month, so
            // the selection cannot move into the future.
            switch (Summary.SelectedDateOption)
            {
                case "Year":
                    if (Summary.SelectedDate.Year < DateTime.Now.Year)
                    {
                        Summary.SelectedDate = Summary.SelectedDate.AddYears(1);
                        Summary.OnPropertyChanged("DateDisplay");
                    }
                    break;
                case "Month":
                    if (new DateTime(Summary.SelectedDate.Year, Summary.SelectedDate.Month, 1) < new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1))
                    {
                        Summary.SelectedDate = Summary.SelectedDate.AddMonths(1);
                        Summary.OnPropertyChanged("DateDisplay");
                    }
                    break;
            }
        }

        private async void DateDisplay_Tapped(object sender, EventArgs e)
        {
            switch (Summary.SelectedDateOption)
            {
                // The custom range uses the same normalisation as ShareFile, but writes the result
                // into SelectedDate and SelectedDateTo instead of local variables.
                case "Custom":
                    var result = await this.Navigation.ShowPopupAsync(new CustomDateRange(Summary.SelectedDate, Summary.SelectedDateTo, Summary.EarliestDate.Year));
                    switch (result)
                    {
                        case DateRange range:
                            if (range.StartDate == DateTime.MinValue)
                                range.StartDate = Summary.EarliestDate;
                            Summary.SelectedDate = range.StartDate;

                            if (range.EndDate == DateTime.MinValue)
                                range.EndDate = DateTime.Now;
                            if (range.EndDate <= range.StartDate)
                                range.EndDate = range.StartDate.AddDays(1);
                            Summary.SelectedDateTo = range.EndDate;
                            break;
                    }
                    break;
                case "Month":
                    var result1 = await this.Navigation.ShowPopupAsync(new MonthPicker(Summary.SelectedDate, Summary.EarliestDate.Year));
                    switch (result1)
                    {
                        case DateTime date:
                            // An unset month pick falls back to the earliest recorded date.
                            if (date == DateTime.MinValue)
                                date = Summary.EarliestDate;
                            Summary.SelectedDate = date;
                            Summary.OnPropertyChanged("DateDisplay");
                            break;
                    }
                    break;
                case "Year":
                    // The list runs from the earliest year to the current year inclusive, so an
                    // earliest year three years back gives four entries.
                    var years = Enumerable.Range(Summary.EarliestDate.Year, (DateTime.Now.Year - Summary.EarliestDate.Year + 1)).Select(y => y.ToString()).ToArray();
                    var result2 = await DisplayActionSheet("Select Year", "Cancel", null, years);
                    switch (result2)
                    {
                        case string year:
                            // The cancel button returns "Cancel", and a dismissed sheet gives
                            // null, which fails the string pattern. In both cases nothing changes.
                            // A chosen year selects January 1 of that year.
                            if (year != "Cancel")
                            {
                                Summary.SelectedDate = new DateTime(int.Parse(year), 1, 1);
                                Summary.OnPropertyChanged("DateDisplay");
                            }
                            break;
                    }
                    break;
            }
        }

        private void Picker_SelectedIndexChanged(Object sender, EventArgs e)
        {

            Picker pckr = sender as Picker;

            if (pckr != null)
            {
                // InvalidateMeasure is looked up by name through reflection on VisualElement and
                // invoked on the picker so that it is measured again after its selection changes.
                // If the method is not found, nothing happens.
                var methodInfo = typeof(VisualElement).GetTypeInfo().DeclaredMethods.FirstOrDefault(x => x.Name == "InvalidateMeasure");

                if (methodInfo != null)
                {
                    methodInfo.Invoke(pckr, null);
                }
            }
        }
    }
}
