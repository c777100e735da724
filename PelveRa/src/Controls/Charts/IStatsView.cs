/*
 * Contract for statistics views: a win-only flag, stored score sheets, and an asynchronous
 * LoadStats filtered by tags, expansions, player counts and plays.
 */
using System.Collections.Generic;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace PelveRa.Controls.Charts
{
    interface IStatsView
    {

        bool WinOnly { get; set; }
        List<ScoreSheet> ScoreSheets { get; set; }

        System.Threading.Tasks.Task LoadStats(Game game, List<ScoreSheet> usedScoresheets, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays);
    }
}
