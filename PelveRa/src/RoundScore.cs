/*
 * Holds one player's nullable score for one round and keeps related totals in step when it
 * changes. Setting Score marks the item dirty, raises a change notice and recalculates the owning
 * PlayerScore's total. It then copies the value into the round with the same RoundID for each
 * team-mate, or, when there is no team and the sheet is single-score, for every other player. Any
 * exception there is logged, and the local value stays set.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.CommunityToolkit.Helpers;

namespace PelveRa
{
	public class RoundScore : Base
	{
		#region START
		public int RoundID { get; set; }
		[JsonIgnore]
		public int PlayerScoreID { get; set; }

		decimal? score;
		public decimal? Score 
		{ 
			get
			{
				return score;
			}
			set
			{
				// Setting an unchanged value, including null over null, does nothing.
				if (score != value)
				{
					score = value;
					IsDirty = true;
					OnPropertyChanged(nameof(Score));
					if (PlayerScore != null)
					{
						try
						{
							// Runs before copying to team-mates or co-op players, so only this
							// player's total is recalculated here; the others are recalculated
							// as the value is copied to them below.
							PlayerScore.CalculateTotalScore();
							if (!string.IsNullOrEmpty(PlayerScore.Team) && PlayerScore.Play != null)
							{
								//this is a round score with a team, so update scores for other players in team
								foreach (var p in PlayerScore.Play.PlayerScores)
								{
									if (p.Player != PlayerScore.Player && string.Equals(p.Team, PlayerScore.Team))
									{
										if (!p.RoundScores.IsNullOrEmpty())
										{
											// Rounds are matched by RoundID; a player with no
											// round of that ID is skipped.
											RoundScore roundScore = p.RoundScores.FirstOrDefault(rs => rs.RoundID == RoundID);
											if (roundScore != null)
											{
												// The backing field is written instead of Score, so
												// the copy does not run this setter again and spread
												// back out; the notice and the total are raised by
												// hand.
												roundScore.score = value;
												roundScore.IsDirty = true;
												roundScore.OnPropertyChanged(nameof(Score));
												p.CalculateTotalScore();
											}
										}
									}
								}
							}
                            else if (PlayerScore?.Play?.ScoreSheet != null && PlayerScore.Play.ScoreSheet.SingleScore)
                            {
								foreach (var p in PlayerScore.Play.PlayerScores)
								{
									if (p.Player != PlayerScore.Player)
									{
										if (!p.RoundScores.IsNullOrEmpty())
										{
											RoundScore roundScore = p.RoundScores.FirstOrDefault(rs => rs.RoundID == RoundID);
											if (roundScore != null)
											{
												roundScore.score = value;
												roundScore.IsDirty = true;
												roundScore.OnPropertyChanged(nameof(Score));
												p.CalculateTotalScore();
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							Log.WriteError(ex, true);
						}
					}
				}
			}
		}
        #endregion

		#region EXTENDED CLASSES

		[JsonIgnore]
		[SQLite.Ignore]
		public PlayerScore PlayerScore
		{
			get;set;
		}
        #endregion
    }
}
