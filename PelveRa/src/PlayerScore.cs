/*
 * Holds one player's result in one play: total score, victory flag, turn order, team, first-play
 * flag, round scores and roles. Setting TotalScore or Victory spreads the change to teammates, and
 * TotalScore also spreads to every player when the sheet keeps a single shared score, then reruns
 * CalculateVictor, which recomputes Victory for every PlayerScore in the play. CalculateTotalScore
 * builds the total from RoundScores, either by summing or, for best-of sheets, by awarding a point
 * per round won. Save stores the player, this row, its round scores and its role links in that
 * order, because each later row needs the ID assigned to the one before; Delete removes them and
 * rolls back the player's play count and last play date.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using SQLite;
using Newtonsoft.Json;
using Xamarin.CommunityToolkit;

namespace PelveRa
{
    public class PlayerScore : Base
    {
        private bool victory;
        private decimal? totalScore;
        private bool firstPlay;
        private string team;
        [JsonIgnore]
        public int PlayID { get; set; }
        public int PlayerID { get; set; }
        [Ignore]
        public List<RoundScore> RoundScores { get; set; }
        public bool ShouldSerializeRoundScores()
        {
            // Json.NET calls this ShouldSerialize method by name, so a null or empty RoundScores
            // list is left out of the JSON.
            return !RoundScores.IsNullOrEmpty();
        }

        public bool Victory
        {
            get { return victory; }
            set
            {
                if (value != victory)
                {
                    victory = value;
                    IsDirty = true;
                    OnPropertyChanged();

                    // Teams win or lose together; each teammate's own setter repeats this loop but
                    // stops at once for those already holding the value, so the spread ends after
                    // one pass.
                    if (!string.IsNullOrEmpty(Team) && Play != null)
                    {
                        foreach(PlayerScore ps in Play.PlayerScores)
                        {
                            if (ps.Player != Player && string.Equals(ps.Team, Team))
                            {
                                ps.Victory = value;
                            }
                        }
                    }
                }
            }
        }
        public bool StartPlayer
        {
            get
            {
                return TurnOrder == 1;
            }
            set
            {
                // The start player is turn 1; clearing it sets TurnOrder to 0 whatever turn it
                // held before.
                if (value)
                {
                    TurnOrder = 1;
                }
                else
                {
                    TurnOrder = 0;
                }
            }
        }
        public int TurnOrder { get; set; }

        public decimal? TotalScore
        {
            get { return totalScore; }
            set
            {
                if (totalScore != value)
                {
                    totalScore = value;
                    IsDirty = true;
                    OnPropertyChanged();

                    // Teammates share one score; the backing field is written directly so no
                    // teammate setter, notice or victor calculation runs per teammate, and
                    // CalculateVictor below raises the TotalScore notice for everyone.
                    if (!string.IsNullOrEmpty(Team) && Play != null)
                    {
                        foreach (PlayerScore ps in Play.PlayerScores)
                        {
                            if (ps.Player != Player && string.Equals(ps.Team, Team) && ps.Player != Player)
                            {
                                ps.totalScore = value;
                                ps.IsDirty = true;
                            }
                        }
                    }
                    else if (Play?.ScoreSheet != null && Play.ScoreSheet.SingleScore)
                    {
                        foreach (PlayerScore ps in Play.PlayerScores)
                        {
                            if (ps.Player != Player)
                            {
                                ps.totalScore = value;
                                ps.IsDirty = true;
                            }
                        }
                    }

                    // Runs after the spread so that victory is judged on the totals everyone now
                    // holds.
                    CalculateVictor();
                }
            }
        }

        public bool FirstPlay
        {
            get { return firstPlay; }
            set
            {
                if (value != firstPlay)
                {
                    firstPlay = value;
                    IsDirty = true;
                }
            }
        }
        public string Team
        {
            get { return team; }
            set
            {
                if (value != team)
                {
                    team = value;
                    OnPropertyChanged();
                    IsDirty = true;
                }
            }
        }
        public void CalculateVictor()
        {
            if (Play?.ScoreSheet == null)
            {
                return;
            }

            // Target-score sheets mark as winners all players whose total is strictly above the
            // play's target, so several or none can win; a total equal to the target does not win.
            if (Play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.TargetScore)
            {
                foreach(PlayerScore ps in Play.PlayerScores)
                {
                    ps.Victory = false;
                    if (ps.TotalScore > Play.TargetScore)
                    {
                        ps.Victory = true;
                    }
                    // Notices are raised for each player, since the teammate spread in the
                    // TotalScore setter changes fields without them.
                    ps.OnPropertyChanged("TotalScore");
                    ps.OnPropertyChanged("Victory");
                }

                return;
            }

            // Play.GetBestScore picks the winning total; when it has none, the Victory flags are
            // left as they were.
            decimal? winningScore = Play.GetBestScore();
            if (winningScore == null)
            {
                return;
            }

            // If every player holds the best score, nobody wins: scores 10, 10, 10 give no
            // victory, while 10, 10, 7 make both players on 10 winners.
            int countBestScore = Play.PlayerScores.Count(ps => ps.TotalScore == winningScore);
            foreach (PlayerScore ps in Play.PlayerScores)
            {
                ps.Victory = false;
                if (countBestScore != Play.PlayerScores.Count)
                {
                    if (ps.TotalScore == winningScore)
                    {
                        ps.Victory = true;
                    }
                }

                ps.OnPropertyChanged("TotalScore");
                ps.OnPropertyChanged("Victory");
            }
        }
        public void CalculateTotalScore()
        {
            // Assigning 0 goes through the setter, so teammates and victory are updated even when
            // there are no rounds to add.
            TotalScore = 0;
            if (RoundScores == null || RoundScores.Count == 0)
            {
                return;
            }

            // CumulativeTotal adds every entered round score and skips empty rounds, so rounds of
            // 3, blank and 5 give 8.
            if (Play.ScoreSheet.RoundScoreEnum == ScoreSheet.enRoundScore.CumulativeTotal)
            {
                foreach(RoundScore rs in RoundScores)
                {
                    if (rs.Score != null)
                    {
                        TotalScore += rs.Score.Value;
                    } 
                }
            }
            else if (Play.ScoreSheet.RoundScoreEnum == ScoreSheet.enRoundScore.BestOf)
            {
                // Best-of scoring rebuilds every player's total, not just this one, with each
                // total counting rounds won.
                foreach(PlayerScore ps in Play.PlayerScores)
                {
                    ps.TotalScore = 0;
                }
                foreach (Round rnd in Play.ScoreSheet.Rounds)
                {
                    // The starting value loses to any real score, so the first entered score in a
                    // round becomes the current best.
                    decimal best = decimal.MinValue;
                    if (Play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore)
                    {
                        best = decimal.MaxValue;
                    }
                    PlayerScore psBestRnd = null;
                    foreach (PlayerScore ps in Play.PlayerScores)
                    {
                        RoundScore rs = ps.RoundScores.FirstOrDefault(r => r.RoundID == rnd.ID);
                        if (rs != null)
                        {
                            if (rs.Score != null)
                            {
                                // On a tie with the current best, a tied player whose Victory is
                                // set takes the round, while one whose Victory is clear leaves it
                                // with the earlier player.
                                if (rs.Score == best)
                                {
                                    if (ps.Victory)
                                    {
                                        psBestRnd = ps;
                                    }
                                }
                                else if (Play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.HighestScore)
                                {
                                    if (rs.Score > best)
                                    {
                                        best = rs.Score.Value;
                                        psBestRnd = ps;
                                    }
                                }
                                else if (Play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.LowestScore)
                                {
                                    if (rs.Score < best)
                                    {
                                        best = rs.Score.Value;
                                        psBestRnd = ps;
                                    }
                                }
                            }
                        }
                    }
                    // A round with no entered scores awards no point. Each increment goes through
                    // the setter, so CalculateVictor runs after every point; a player winning
                    // rounds 1 and 3 of three ends with TotalScore 2.
                    if (psBestRnd != null)
                    {
                        psBestRnd.TotalScore = psBestRnd.TotalScore + 1;
                    }
                }
            }

            // Victory is recomputed once more from the finished totals.
            CalculateVictor();
        }
        [Ignore, JsonIgnore]
        public Play Play { get; set; }
        [Ignore, JsonIgnore]
        public Player Player { get; set; }
        [Ignore, JsonIgnore]
        public List<Role> Roles { get; set; }
        [Ignore, JsonIgnore]
        public string RoleDisplayString
        {
            get
            {
                // Role names are joined with a comma and space, so roles Spy and Guard give "Spy,
                // Guard"; with no roles the prompt text is shown instead.
                if (!Roles.IsNullOrEmpty())
                {
                    string roles = "";
                    foreach(Role role in Roles)
                    {
                        if (!string.IsNullOrEmpty(roles))
                        {
                            roles += ", ";
                        }
                        roles += role.Name;
                    }
                    return roles;
                }
                return "Set Role...";
            }
        }
        [Ignore]
        public List<int> RoleIDs { get; set; }
        public bool ShouldSerializeRoleIDs()
        {
            return !RoleIDs.IsNullOrEmpty();
        }
        [Ignore, JsonIgnore]
        public Role Role
        {
            // The first role stands for the single role; the setter creates the list when needed
            // and replaces only the first entry.
            get
            {
                if (Roles.IsNullOrEmpty())
                {
                    return null;
                }
                return Roles[0];
            }
            set
            {
                if (Roles.IsNullOrEmpty())
                {
                    Roles = new List<Role>();
                    Roles.Add(value);
                }
                else
                {
                    Roles[0] = value;
                }
            }
        }
        [Ignore, JsonIgnore]
        public ScoreSheet ScoreSheet { get; set; }

        public PlayerScore()
        {

        }
        public PlayerScore(Play play, Player player, ScoreSheet scoreSheet)
        {
            PlayerID = player.ID;
            Player = player;
            PlayID = play.ID;
            Play = play;
            RoundScores = new List<RoundScore>();
            Roles = new List<Role>();
            ScoreSheet = scoreSheet;
            
            // One empty RoundScore is made per round of the sheet; Save reassigns PlayerScoreID
            // once this row has its ID.
            foreach(Round rnd in scoreSheet.Rounds)
            {
                RoundScores.Add(new RoundScore { PlayerScoreID = ID, PlayerScore = this, RoundID = rnd.ID });
            }
        }
        public void Delete()
        {
            App.Database.DeleteItem(this);

            // After this row is removed, the player's last play date falls back to the first play
            // GetPlaysByPlayer returns, or to tick 0 when there is none.
            Play play = App.Database.GetPlaysByPlayer(PlayerID).FirstOrDefault();

            // Player is loaded when not attached, because its counters are changed and saved
            // below.
            if (Player == null)
            {
                Player = App.Database.GetPlayer(PlayerID);
            }
            if (play == null)
            {
                Player.LastPlayDateTime = new DateTime(0);
            }
            else
            {
                Player.LastPlayDateTime = play.DateTime;
            }
            Player.PlayCount--;
            App.Database.SaveItem(Player);

            if (!RoundScores.IsNullOrEmpty())
            {
                foreach(RoundScore rs in RoundScores)
                {
                    App.Database.DeleteItem(rs);
                }
            }

            // Role links are looked up by this row's ID and deleted one by one.
            List<PlayerScoreRole> psrs = App.Database.GetPlayerScoreRoles(ID);
            foreach(PlayerScoreRole psr in psrs)
            {
                psr.Delete();
            }
        }

        public void SetIsFirstPlay (Play play)
        {
            // FirstPlay is only ever set to true here: when no first play of this game is recorded
            // for the player, or when the recorded first play is this same stored play. An unsaved
            // play with ID 0 does not match.
            if (Player != null)
            {
                List<Play> plays = App.Database.GetFirstPlayByPlayer(Player.ID, play.GameID);
                if (plays.IsNullOrEmpty() || plays[0] == null)
                {
                    FirstPlay = true;
                }
                else if (play.ID > 0 && plays[0].ID == play.ID)
                {
                    FirstPlay = true;
                }
            }
        }
        public void Save(Play play, bool isEditing, bool isCounting = false)
        {
            if (play != null)
            {
                // In cooperative games every player shares the play's single outcome.
                if (play.ScoreSheet != null && play.ScoreSheet.IsCoop)
                {
                    Victory = play.CoopVictory;
                }

                // Counts are incremented only when Play.Save counts the play, once: not while it
                // is stored in progress, nor when an edited play is saved again.
                if (isCounting)
                {
                    Player.PlayCount++;
                    if (play.DateTime > Player.LastPlayDateTime)
                    {
                        Player.LastPlayDateTime = play.DateTime;
                    }
                }
                PlayID = play.ID;
            }
            if (Player != null)
            {
                // A new player row is stored before this one so PlayerID can take its ID.
                if (Player.ID == 0)
                {
                    // Anonymous players are matched by exact name to an existing anonymous row, so
                    // repeated anonymous names reuse one player instead of adding rows.
                    if (Player.IsAnon)
                    {
                        List<Player> players = App.Database.GetAnonPlayers();
                        if (players.Any(a => a.Name.Equals(Player.Name)))
                        {
                            Player.ID = players.First(a => a.Name.Equals(Player.Name)).ID;
                        }
                        else
                        {
                            App.Database.SaveItem(Player);
                        }
                    }
                    else
                    {
                        App.Database.SaveItem(Player);
                    }
                }
                PlayerID = Player.ID;
            }

            // This row is saved before its round scores and role links so they can point at its
            // ID.
            App.Database.SaveItem(this);

            if (!RoundScores.IsNullOrEmpty())
            {
                foreach(RoundScore rs in RoundScores)
                {
                    rs.PlayerScoreID = ID;
                }
                App.Database.SaveItems(RoundScores,false);
            }

            if (isEditing)
            {
                // When editing, links are reconciled with Roles: links whose role is no longer
                // listed are deleted and roles without a link get a new one, so saving again does
                // not duplicate links.
                List<PlayerScoreRole> playerScoreRoles = App.Database.GetPlayerScoreRoles(ID);
                if (!playerScoreRoles.IsNullOrEmpty())
                {
                    foreach(PlayerScoreRole psr in playerScoreRoles)
                    {
                        if (Roles.IsNullOrEmpty() || !Roles.Any(r => r.ID == psr.RoleID))
                        {
                            psr.Delete();
                        }
                    }
                }
                if (!Roles.IsNullOrEmpty())
                {
                    foreach(Role role in Roles)
                    {
                        if (playerScoreRoles.IsNullOrEmpty() || !playerScoreRoles.Any(p => p.PlayerScoreID == this.ID && p.RoleID == role.ID))
                        {
                            PlayerScoreRole psr = new PlayerScoreRole
                            {
                                PlayerScoreID = ID,
                                RoleID = role.ID
                            };

                            App.Database.SaveItem(psr);
                        }
                    }
                }
            }
            else
            {
                // A new score has no stored links yet, so one link is added for each role.
                if (!Roles.IsNullOrEmpty())
                {
                    foreach(Role role in Roles)
                    {
                        PlayerScoreRole psr = new PlayerScoreRole
                        {
                            PlayerScoreID = ID,
                            RoleID = role.ID
                        };

                        App.Database.SaveItem(psr);
                    }
                }
            }
        }

        /// <summary>
        /// These set the backing fields only, with no IsDirty, notice, teammate spread or victor
        /// calculation, so values can be filled in without side effects.
        /// </summary>
        public void SetVictory(bool value)
        {
            victory = value;
        }
        public void SetTotalScore(decimal value)
        {
            totalScore = value;
        }

        public override string ToString()
        {
            if (Player != null && Play != null)
            {
                // The display text is the play's text and the player's name separated by a colon.
                return $"{Play.ToString()}: {Player.Name}";
            }
            return base.ToString();
        }
    }
}
