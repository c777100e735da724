/*
 * Shows statistics for a set of players, either a saved group or a list of player IDs, through the
 * stats list control. On appearing it loads the group's scoresheets and gives the control
 * LoadGroupStats as a callback. That callback builds one row per player, nests per-game rows under
 * them, and copies best values in from overall tables that aren't limited to the group. The exact
 * flag chosen by the constructor goes to every group query. The edit and delete handlers act on
 * the saved group.
 */
using PelveRa.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupStatsPage : ContentPage
    {
        private ObjectGroup group;
        private List<ScoreSheet> scoresheets;
        /// <summary>
        /// True for a saved group and false for a player-ID list; it is passed with the IDs to the
        /// scoresheet and stats queries.
        /// </summary>
        private Boolean exact;
        /// <summary>
        /// Stays null for a saved group; every stats query receives it, and OnAppearing reports its
        /// count, or -1 when it is null.
        /// </summary>
        private List<int> filterPlays;

        public GroupStatsPage(ObjectGroup group)
        {
            InitializeComponent();
            this.group = group;
            exact = true;
        }

        public GroupStatsPage(String playerIds, List<int> filterPlays)
        {
            InitializeComponent();
            this.Title = "Player Stats";
            // Removes the toolbar items the XAML declares for this page, so a page built from an
            // ID list shows none of them.
            this.ToolbarItems.Clear();
            // The group is built in memory only, with SortedObjectIDs set directly instead of
            // loaded from storage.
            group = new ObjectGroup(ObjectGroup.enGroupType.Player);
            group.SortedObjectIDs = playerIds;
            this.filterPlays = filterPlays;
            exact = false;
        }

        protected override async void OnAppearing()
        {
            // On resume the flag is reset and the whole reload is skipped, base.OnAppearing
            // included, so only the next appearance reloads.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            try
            {
                // Only a group with a positive ID is reloaded from storage before its IDs are
                // used.
                if (group.ID > 0)
                    group.LoadData();
                
                // Kept in a field because LoadGroupStats later attaches these scoresheets to the
                // overall rows.
                scoresheets = App.Database.GetGroupScoresheets(group.SortedObjectIDs, exact);

                listGroupStats.IsGroup = true;
                await listGroupStats.Initialise(DatabaseBase.enPlayerStats.ByPlayer, scoresheets,
                    new string[] { "Players", "Players+Games" }, LoadGroupStats, filterPlays == null ? -1 : filterPlays.Count);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        public async Task<List<PlayerGameStats>> LoadGroupStats(DatabaseBase.enPlayerStats type, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, bool combineRoles)
        {
            // Runs the queries on a thread-pool thread so the page stays responsive while they
            // run.
            return await Task<List<PlayerGameStats>>.Run(() =>
            {
                List<PlayerGameStats> stats = App.Database.GetPlayerStatsTable(type, false, 0, group.SortedObjectIDs, null, null, null, filterPlays, exact, false);
                // The overall table passes null IDs and exact true but keeps the same play filter.
                List<PlayerGameStats> overallStats = App.Database.GetPlayerStatsTable(type, false, 0, null, null, null, null, filterPlays, true, false);
                foreach (PlayerGameStats stat in stats)
                {
                    stat.IsGroup = true;
                    // Rows are matched by StatName only; a row with no overall match keeps its
                    // OverallBest unset.
                    var overallStat = overallStats.FirstOrDefault(s => s.StatName.Equals(stat.StatName));
                    if (overallStat != null)
                    {
                        // The overall row is given the group's scoresheets before its Best is
                        // read.
                        overallStat.ScoreSheets = scoresheets;
                        stat.OverallBest = overallStat.Best;
                    }
                }

                // Material stats view needs this data by game and won game to work out stats by material
                List<PlayerGameStats> gameStats = App.Database.GetPlayerGameStats(group.SortedObjectIDs, filterTags, filterExpansions, filterPlayerCounts, filterPlays, exact);
                // Unlike the group query, this one passes null IDs and exact true, but it keeps
                // the same tag, expansion, player count and play filters.
                List<PlayerGameStats> overallGameStats = App.Database.GetPlayerGameStats(null, filterTags, filterExpansions, filterPlayerCounts, filterPlays, true);
                foreach (PlayerGameStats gameStat in gameStats)
                {
                    gameStat.IsGroup = true;
                    // Game rows are per game and player: each takes its own player's row.
                    var overallStat = overallGameStats.FirstOrDefault(s => s.StatName.Equals(gameStat.StatName) && s.ParentStatName.Equals(gameStat.ParentStatName));
                    if (overallStat != null)
                    {
                        overallStat.ScoreSheets = scoresheets;
                        gameStat.OverallBest = overallStat.Best;
                    }
                }

                // Nests each game row under the player row whose StatName equals its
                // ParentStatName; a player with no game rows gets no children.
                foreach (PlayerGameStats stat in stats)
                {
                    if (gameStats.Any(r => r.ParentStatName.Equals(stat.StatName)))
                        stat.AddRange(gameStats.Where(r => r.ParentStatName.Equals(stat.StatName)));
                }
                return stats;
            });
        }

        async void OnEditClicked(object sender, System.EventArgs e)
        {
            try
            {
                PlayerGroupEditPage editPage = new PlayerGroupEditPage(group);
                await Navigation.PushAsync(editPage, false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        async void OnDeleteClicked(object sender, System.EventArgs e)
        {
            try
            {
                if (await DisplayAlert("Delete Player Group", "Are you sure you want to delete this player group?", "Yes", "No"))
                {
                    // Deletes every object group row that shares this GroupID, one at a time, then
                    // leaves the page; if a delete throws, the error is logged and the page stays
                    // open.
                    var groups = App.Database.GetObjectGroups(group.GroupID, ObjectGroup.enGroupType.Player);
                    foreach(var item in groups)
                    {
                        await App.Database.DeleteItemAsync(item);
                    }

                    await Navigation.PopAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
    }
}
