using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PelveRa.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PlayerStatsTable : ContentView
	{
		/// <summary>
		/// Callback that loads the rows, filtered by the given tag, expansion and player-count
		/// lists.
		/// </summary>
		public delegate Task<List<PlayerGameStats>> GetData(DatabaseBase.enPlayerStats type, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, bool combineRoles);

		/// <summary>
		/// Each column has an ascending value followed by its Desc counterpart.
		/// </summary>
		public enum enOrderBy
		{
			WinPct,
			WinPctDesc,
			PlayCount,
			PlayCountDesc,
			WinCount,
			WinCountDesc,
			LossCount,
			LossCountDesc,
			AvgHeader,
			AvgHeaderDesc,
			GBHeader,
			GBHeaderDesc,
			PBHeader,
			PBHeaderDesc,
			Name,
			NameDesc,
		}
	}
}
