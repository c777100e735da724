/*
 * Wraps a player and an optional score as a selectable item, raising change notifications for
 * Selected, PlayerScore and the display values derived from them.
 */
using System.ComponentModel;

namespace PelveRa
{
	public class SelectablePlayer : INotifyPropertyChanged
	{
		private PlayerScore playerScore;
		/// <summary>
		/// Raises only when the reference changes, and also for ShowTeams, which is derived from
		/// it.
		/// </summary>
		public PlayerScore PlayerScore { get { return playerScore; } set { if (playerScore != value) { playerScore = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlayerScore))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTeams))); } } }
		public Player Player { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		private bool selected;
		/// <summary>
		/// Raises on every set, even when unchanged, including for ImgSource and ShowTeams, which
		/// depend on it.
		/// </summary>
		public bool Selected { get { return selected; } set { selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImgSource))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTeams))); } }

		/// <summary>
		/// Reads as (sheet present &amp;&amp; IsCoop) ? false : PlayerScore != null, so a co-op
		/// sheet gives false, while a score with no Play or sheet gives true.
		/// </summary>
		public bool CanShowTeams => PlayerScore?.Play?.ScoreSheet != null && PlayerScore.Play.ScoreSheet.IsCoop ? false : PlayerScore != null;
		public bool ShowTeams => CanShowTeams && Selected;
		public string ImgSource => Selected ? "Icon_m.png" : "silhouette.png";

		public override string ToString()
		{
			return Player.ToString();
		}
	}
}
