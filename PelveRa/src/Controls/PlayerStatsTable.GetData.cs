/*
 * Declares an asynchronous data-source delegate, nested in PlayerStatsTable, for loading player
 * game statistics.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PelveRa.Controls
{
	public partial class PlayerStatsTable : ContentView
	{
		/// <summary>
		/// A matching method takes a stats type, three integer filter lists and a role-combining
		/// flag, and returns the stats list through a Task.
		/// </summary>
		public delegate Task<List<PlayerGameStats>> GetData(DatabaseBase.enPlayerStats type, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, bool combineRoles);
	}
}
