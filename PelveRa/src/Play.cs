/*
 * Models one recorded game session and keeps its stored row, its child rows and the counts on
 * related records consistent. Stored columns such as Date, Duration and GameID sit beside [Ignore]
 * navigation objects (Game, ScoreSheet, Location, player scores, expansion plays, tags), which
 * LoadData fills from App.Database. Computed strings built from these feed data binding. Save
 * writes the play row and then reconciles the child rows against what is stored. It bumps the
 * game's play count only when a play is first saved other than in progress, and passes that
 * counting decision on to player scores and expansions. Delete reverses those effects and then
 * sends the collected BGG ids to BGG.DeletePlay, while the static CreateDetailedPlayerStrings
 * builds the marked-up player summary for any list of plays.
 */
using PelveRa.Data;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using static PelveRa.DatabaseBase;
using static PelveRa.ScoreSheet;

namespace PelveRa
{
    /// <summary>
    /// ID, IsDirty and OnPropertyChanged are used here but not declared in this class. Game,
    /// Player, ExpansionPlay and PlayTag all go into List&lt;Base&gt; batches next to this class,
    /// so SaveItems receives them together.
    /// </summary>
    public class Play : Base
    {
		public Timer PlayTimer;
		public bool playTimerRunning;

        #region Serialized Properties

        /// <summary>
        /// Raises a change notice but, unlike the column setters further down, never marks the play
        /// dirty. JsonIgnore keeps it out of serialized output.
        /// </summary>
        [JsonIgnore]
        public bool PlayTimerRunning
		{
			get { return playTimerRunning; }
			set 
			{ 
				playTimerRunning = value;
				OnPropertyChanged(nameof(PlayTimerRunning));
			}
		}

        [JsonIgnore]
        public string SleepTime { get; set; }

        /// <summary>
        /// Parsed view of SleepTime. [Ignore] keeps it out of the table, so only the string is
        /// stored. An empty or unparseable SleepTime reads as the current time rather than
        /// throwing, and the setter writes the value back through ToSQL.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public DateTime SleepDateTime
        {
            get
            {
                if (DateTime.TryParse(SleepTime, out DateTime d))
                {
                    return d;
                }

                return DateTime.Now;
            }
            set
            {
                SleepTime = value.ToSQL();
            }
        }

        [JsonIgnore]
        public string CreateTime { get; set; }

        /// <summary>
        /// Same pattern as SleepDateTime, over the stored CreateTime string: a value that cannot be
        /// parsed reads as now.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public DateTime CreateDateTime
        {
            get
            {
                if (DateTime.TryParse(CreateTime, out DateTime d))
                {
                    return d;
                }

                return DateTime.Now;
            }
            set
            {
                CreateTime = value.ToSQL();
            }
        }

        [JsonIgnore]
        public bool IsActive { get; set; }

        // Stored with the play's row while a play never yet counted is stored in progress (at
        // sleep): it is counted in its game, players and expansions when it is saved at last.
        [JsonIgnore]
        public bool IsUncounted { get; set; }

        private int bggid = 0;
        /// <summary>
        /// These column setters compare before assigning, so only a real change sets IsDirty.
        /// Assigning the same value leaves a freshly loaded play clean, which LoadData and Save
        /// rely on when they reset IsDirty.
        /// </summary>
        public int BGGID
        {
            get => bggid;
            set
            {
                if (bggid != value)
                {
                    bggid = value;
                    IsDirty = true;
                }
            }
        }

        private string date = string.Empty;
        /// <summary>
        /// The stored form of the play's date. DateTime parses it and writes it back through ToSQL.
        /// DateString, ShortDateString, the twelve-hour checks in PreFill and the LastPlayDateTime
        /// comparison in Save all go through that property.
        /// </summary>
        public string Date
        {
            get => date;
            set
            {
                if (date != value)
                {
                    date = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Plain auto-properties with no dirty tracking. The Game and ScoreSheet setters keep them
        /// in step with their objects, and Save copies both IDs again before writing.
        /// </summary>
        public int GameID { get; set; } = 0;
        public int ScoreSheetID { get; set; } = 0;

        private bool isBGGSynced = false;
        public bool IsBGGSynced
        {
            get => isBGGSynced;
            set
            {
                if (isBGGSynced != value)
                {
                    isBGGSynced = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Only SyncImage reads this flag, where it takes precedence over the synced and unsynced
        /// icons.
        /// </summary>
        public bool IsBGGExtra { get; set; }

        /// <summary>
        /// Set by the Location setter and by Save. LoadData uses it to fetch the Location object
        /// when it is positive.
        /// </summary>
        public int LocationID { get; set; }

        /// <summary>
        /// Not stored; SetStartPlayer computes it from the player scores each time it runs.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string StartPlayer { get; set; }

        [Ignore]
        [JsonIgnore]
        public ObservableCollection<object> Starters { get; set; }

        /// <summary>
        /// Length of the play in whole seconds; 5400 stands for one and a half hours.
        /// </summary>
        private int duration = 0;
        public int Duration
        {
            get => duration;
            set
            {
                if (duration != value)
                {
                    duration = value;
                    IsDirty = true;
                }
            }
        }

        [Ignore]
        [JsonIgnore]
        public TimeSpan DurationTimeSpan
        {
            get
            {
                return TimeSpan.FromSeconds(Duration);
            }
            set
            {
                // The cast drops fractional seconds, so 90.9 seconds stores as 90.
                Duration = (int)value.TotalSeconds;
            }
        }

        [Ignore]
        [JsonIgnore]
        public string DurationString
        {
            get
            {
                // With Duration 5400 this gives "01:30:00".
                return DurationTimeSpan.ToString(@"hh\:mm\:ss");
            }
            set
            {
                // Text such as "1:30" parses as hours and minutes and stores 5400 seconds. Text
                // that cannot be parsed resets the duration to zero instead of keeping the old
                // value.
                if (TimeSpan.TryParse(value, out TimeSpan t))
                {
                    DurationTimeSpan = t;
                }
                else
                {
                    DurationTimeSpan = TimeSpan.Zero;
                }
            }
        }

        [Ignore]
        [JsonIgnore]
        public string DurationDisplayString
        {
            get
            {
                // Zero or a negative duration shows nothing. 2700 seconds has Hours 0 and shows
                // "45 m", while 5400 seconds shows "1 h 30 m".
                if (Duration > 0)
                {
                    if (DurationTimeSpan.Hours == 0)
                    {
                        return string.Format("{0:%m} m", DurationTimeSpan);
                    }

                    return string.Format("{0:%h} h {0:%m} m", DurationTimeSpan);
                }

                return "";
            }
        }

        private bool coopVictory = false;
        /// <summary>
        /// A change copies the result into every loaded player score's Victory flag. A null
        /// PlayerScores list is skipped, so a play whose scores are not loaded yet gets no copies.
        /// </summary>
        public bool CoopVictory
        {
            get => coopVictory;
            set
            {
                if (coopVictory != value)
                {
                    coopVictory = value;
                    OnPropertyChanged(nameof(CoopVictory));

                    if (PlayerScores != null)
                    {
                        foreach (PlayerScore ps in PlayerScores)
                        {
                            ps.Victory = value;
                        }
                    }

                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// True only for a co-op sheet that has a winner; with no sheet it is false. The ScoreSheet
        /// setter raises its change notice.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool ShowCoopVicotry
        {
            get
            {
                if (ScoreSheet == null)
                {
                    return false;
                }

                return ScoreSheet.IsCoop && ScoreSheet.WinConditionEnum != enWinCondition.NoWinner;
            }
        }

        private string gameTitle = string.Empty;
        /// <summary>
        /// Stored copy of the game's title, refreshed by the Game setter and by Save, so ToString
        /// can show it without the Game object loaded.
        /// </summary>
        public string GameTitle
        {
            get => gameTitle;
            set
            {
                if (gameTitle != value)
                {
                    gameTitle = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(GameTitle));
                }
            }
        }

        private string playerString = string.Empty;
        /// <summary>
        /// Holds the marked-up summary that CreateDetailedPlayerStrings builds, which is stored
        /// with the row. The getter turns a null backing value into an empty string.
        /// </summary>
        [JsonIgnore]
        public string PlayerString
        {
            get
            {
                if (!string.IsNullOrEmpty(playerString))
                {
                    return playerString;
                }

                return "";
            }
            set
            {
                if (playerString != value)
                {
                    playerString = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(PlayerString));
                }
            }
        }

        private string tagString = string.Empty;
        [JsonIgnore]
        public string TagString
        {
            // The stored form separates tags with bare commas. The getter adds a space after each
            // one, so "a,b" reads as "a, b", while the setter stores whatever it is given.
            get
            {
                if (!string.IsNullOrEmpty(tagString))
                {
                    return tagString.Replace(",", ", ");
                }

                return "";
            }
            set
            {
                if (tagString != value)
                {
                    tagString = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(TagString));
                }
            }
        }

        private decimal targetScore = 0;
        public decimal TargetScore
        {
            get => targetScore;
            set
            {
                if (targetScore != value)
                {
                    targetScore = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(TargetScore));
                }
            }
        }

        /// <summary>
        /// Comma-separated IDs of the named players in ascending order, built by
        /// SetSortedPlayerIDs. LoadGroupStats passes it to restrict stats to the same group of
        /// players. JsonIgnore hides it from JSON, but it is still a table column.
        /// </summary>
        [JsonIgnore]
        public string SortedPlayerIDs { get; set; }

        int playerCount = 0;
        /// <summary>
        /// Save sets this to the number of player scores, anonymous players included. Equals
        /// compares it.
        /// </summary>
        public int PlayerCount
        {
            get => playerCount;
            set
            {
                if (playerCount != value)
                {
                    playerCount = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(this.PlayerCount));
                }
            }
        }

        private int anonCount = 0;
        public int AnonCount
        {
            get => anonCount;
            set
            {
                if (anonCount != value)
                {
                    anonCount = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(AnonCount));
                }
            }
        }

        bool ignoreWinStats = false;
        public bool IgnoreWinStats
        {
            get => ignoreWinStats;
            set
            {
                if (ignoreWinStats != value)
                {
                    ignoreWinStats = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(IgnoreWinStats));
                }
            }
        }

        /// <summary>
        /// Strikes through the play's text when IgnoreWinStats is set, and shows it plain
        /// otherwise.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public TextDecorations Decoration
        {
            get
            {
                if (!IgnoreWinStats)
                {
                    return TextDecorations.None;
                }

                return TextDecorations.Strikethrough;
            }
        }

        /// <summary>
        /// [Ignore] keeps this out of the table, but it is still serialized. A null list means the
        /// scores were never loaded, a case that CreateDetailedPlayerStrings and
        /// PlayersDisplayString test for.
        /// </summary>
        [Ignore]
        public List<PlayerScore> PlayerScores { get; set; }
        /// <summary>
        /// Newtonsoft.Json calls ShouldSerialize plus the property name and skips the property when
        /// it returns false, so a null or empty list writes nothing. The two methods below work the
        /// same way.
        /// </summary>
        public bool ShouldSerializePlayerScores()
        {
            return !TaskExtensions.IsNullOrEmpty(PlayerScores);
        }

        [Ignore]
        public List<ExpansionPlay> ExpansionPlays { get; set; }
        public bool ShouldSerializeExpansionPlays()
        {
            return !TaskExtensions.IsNullOrEmpty(ExpansionPlays);
        }

        [Ignore]
        [JsonIgnore]
        public string ExpansionsString
        {
            // Lists one expansion title per line. For two expansions titled A and B the result is
            // "A\nB", and each ExpansionPlay must have its Game loaded.
            get
            {
                if (TaskExtensions.IsNullOrEmpty(ExpansionPlays))
                {
                    return "";
                }

                string eString = "";
                foreach (ExpansionPlay ep in ExpansionPlays)
                {
                    if (!string.IsNullOrEmpty(eString))
                    {
                        eString += "\n";
                    }

                    eString += ep.Game.ExpansionTitle;
                }

                return eString;
            }
        }

        [Ignore]
        [JsonIgnore]
        public string ExpansionsEditString
        {
            // Placeholder text for the edit control when no expansions are chosen.
            get
            {
                if (!string.IsNullOrEmpty(ExpansionsString))
                {
                    return ExpansionsString;
                }
                return "Select Expansions...";
            }
        }

        string expansionPlayCount;
        [JsonIgnore]
        public string ExpansionPlayCount
        {
            // The count is kept as a string and exposed only when it parses to a positive number.
            // "3" reads as "3", while "0" or an empty value reads as null, so a bound label can
            // hide.
            get => !string.IsNullOrEmpty(expansionPlayCount) && int.Parse(expansionPlayCount) > 0 ? expansionPlayCount : null;
            set
            {
                expansionPlayCount = value;
                OnPropertyChanged(nameof(ExpansionPlayCount));
            }
        }

        ScoreSheet scoreSheet;
        [Ignore]
        [JsonIgnore]
        public ScoreSheet ScoreSheet
        { 
            get => scoreSheet;
            // Assigning a different sheet copies its ID into ScoreSheetID and raises notices for
            // ShowCoopVicotry and ScoreSheetDetails, which are derived from it. Assigning the same
            // sheet does nothing.
            set
            {
                if (scoreSheet != value)
                {
                    scoreSheet = value;
                    ScoreSheetID = scoreSheet.ID;
                    OnPropertyChanged(nameof(ScoreSheet));
                    OnPropertyChanged(nameof(ShowCoopVicotry));
                    OnPropertyChanged(nameof(ScoreSheetDetails));
                }
            }
        }

        public string Comments { get; set; }

        Game game;
        [Ignore]
        [JsonIgnore]
        public Game Game
        {
            get => game; 
            // Unlike the other setters, this one has no equality check. Each assignment copies the
            // game's ID and title; the GameTitle setter marks the play dirty only when the title
            // differs.
            set
            {
                game = value;
                GameID = game.ID;
                GameTitle = game.Title;
                OnPropertyChanged(nameof(Game));
            }
        }

        /// <summary>
        /// Tags holds the objects for display, and TagIDs is the serialized form. LoadData fills
        /// both together, one entry per distinct tag name.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public List<Tag> Tags { get; set; }

        [Ignore]
        public List<int> TagIDs { get; set; }
        public bool ShouldSerializeTagIDs()
        {
            return !TaskExtensions.IsNullOrEmpty(TagIDs);
        }

        Location location;
        [Ignore]
        [JsonIgnore]
        public Location Location
        {
            get => location;
            // Keeps LocationID and LocationName in step with the object and notifies the display
            // name that depends on them.
            set
            {
                if (location != value)
                {
                    location = value;

                    if (value == null)
                    {
                        // Clearing the location clears its name too.
                        LocationID = 0;
                        LocationName = null;
                    }
                    else
                    {
                        LocationID = location.ID;
                        LocationName = location.Name;
                    }

                    OnPropertyChanged(nameof(Location));
                    OnPropertyChanged(nameof(LocationName));
                    OnPropertyChanged(nameof(LocationDisplayName));
                }
            }
        }

        [Ignore]
        [JsonIgnore]
        public string LocationDisplayName
        {
            // Falls back to "No Location" when no name is stored.
            get
            {
                if (!string.IsNullOrEmpty(this.LocationName))
                {
                    return this.LocationName;
                }

                return "No Location";
            }
        }

        [JsonIgnore]
        public string LocationName { get; set; }

        [Ignore]
        [JsonIgnore]
        public DateTime DateTime
        {
            // Inside the class, DateTime.TryParse and DateTime.Now still name the System type,
            // because C# resolves a member access on a name that matches both a property and its
            // type to the type. An unparseable Date reads as now.
            get
            {
                if (DateTime.TryParse(this.Date, out DateTime dt))
                {
                    return dt;
                }

                return DateTime.Now;
            }
            set
            {
                this.Date = value.ToSQL();
            }
        }

        [Ignore]
        [JsonIgnore]
        public string DateString
        {
            get
            {
                // Day, full month name and four-digit year. The month name follows the current
                // culture.
                return this.DateTime.ToString("dd MMMM yyyy");
            }
        }

        [Ignore]
        [JsonIgnore]
        public string ShortDateString
        {
            get
            {
                return this.DateTime.ToString("yyyy-MM-dd");
            }
        }

        [Ignore]
        [JsonIgnore]
        public object PickerDuration { get; set; }

        [Ignore]
        [JsonIgnore]
        public int Quantity { get; set; } = 1;

        /// <summary>
        /// LoadGroupStats fills PlayOverallStats with this game's stats over all players, and
        /// RoleStats with the stats of the current group by role.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public List<PlayerGameStats> PlayOverallStats { get; set; }

        [Ignore]
        [JsonIgnore]
        public List<PlayerGameStats> PlayGroupStats { get; set; }

        [Ignore]
        [JsonIgnore]
        public List<PlayerGameStats> RoleStats { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool HasTags { get => !TaskExtensions.IsNullOrEmpty(Tags); }

        [Ignore]
        [JsonIgnore]
        public bool ShowTeams
        {
            // Teams are hidden only for a co-op sheet; with no sheet loaded they are shown.
            get
            {
                if (ScoreSheet != null && ScoreSheet.IsCoop)
                {
                    return false;
                }

                return true;
            }
        }

        [Ignore]
        [JsonIgnore]
        public string SyncImage
        {
            get
            {
                // The checks run in order. With no BGG login, or while syncing, no icon is shown.
                // Next come the extra icon, then green when the play has a positive BGGID and is
                // marked synced, and red in every other case.
                if (!BGG.IsLoggedIn || IsSyncing)
                {
                    return "";
                }

                if (IsBGGExtra)
                {
                    return "bggextra.png";
                }

                if (BGGID > 0 && IsBGGSynced)
                {
                    return "syncGreen.png";
                }

                return "syncRed.png";
            }
        }

        bool isSyncing = false;
        [Ignore]
        [JsonIgnore]
        public bool IsSyncing
        {
            get => isSyncing;
            set
            {
                if (isSyncing != value)
                {
                    isSyncing = value;
                    OnPropertyChanged(nameof(IsSyncing));
                }
            }
        }

        [Ignore]
        [JsonIgnore]
        public string ScoreSheetDetails
        {
            // Builds a comma-separated description. A sheet with points, single score,
            // highest-score wins and co-op gives "Single Score, High Score Wins, Co-op Game". A
            // co-op sheet without points gives "No Points, Co-op Game". A win condition outside
            // the four switch cases adds nothing.
            get
            {
                if (ScoreSheet == null)
                {
                    return "";
                }

                string detailString = "";
                if (!ScoreSheet.HasPoints)
                {
                    detailString += "No Points";
                }
                else
                {
                    if (ScoreSheet.SingleScore)
                    {
                        if (!string.IsNullOrEmpty(detailString))
                        {
                            detailString += ", ";
                        }

                        detailString += "Single Score";
                    }

                    switch (scoreSheet.WinConditionEnum)
                    {
                        case enWinCondition.HighestScore:
                            if (!string.IsNullOrEmpty(detailString))
                            {
                                detailString += ", ";
                            }
                            detailString += "High Score Wins";
                            break;

                        case enWinCondition.LowestScore:
                            if (!string.IsNullOrEmpty(detailString))
                            {
                                detailString += ", ";
                            }
                            detailString += "Low Score Wins";
                            break;

                        case enWinCondition.NoWinner:
                            if (!string.IsNullOrEmpty(detailString))
                            {
                                detailString += ", ";
                            }
                            detailString += "No Winner";
                            break;
                        case enWinCondition.TargetScore:
                            if (!string.IsNullOrEmpty(detailString))
                            {
                                detailString += ", ";
                            }
                            detailString += "Target Score";
                            break;
                    }
                }

                if (ScoreSheet.IsCoop)
                {
                    if (!string.IsNullOrEmpty(detailString))
                    {
                        detailString += ", ";
                    }

                    detailString += "Co-op Game";
                }

                return detailString;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The parameterless constructor lets SQLite and JSON readers create instances; it loads
        /// nothing.
        /// </summary>
        public Play() { }

        /// <summary>
        /// Sets up a new play for a game dated now. Game must be assigned first, because the sheet
        /// query reads this.GameID, which the Game setter fills. Any exception is logged and
        /// swallowed, which leaves the play only partly set up.
        /// </summary>
        public Play(Game game)
        {
            try
            {
                Game = game;
                DateTime = DateTime.Now;
                Game.ScoreSheets = App.Database.GetScoreSheets(new List<int>() { this.GameID });
                Game.SetScoreSheets();
                if (!TaskExtensions.IsNullOrEmpty(Game.ScoreSheets))
                {
                    // The game's first sheet becomes the default; PreFill can replace it later
                    // with the sheet of the previous play of the same game.
                    ScoreSheet = Game.ScoreSheets[0];
                }
                else
                {
                    // Fallback sheet for a game with none. Its ID is 0, so ScoreSheetID becomes 0
                    // through the setter.
                    ScoreSheet = new ScoreSheet { GameID = game.ID };
                }
                PlayerScores = new List<PlayerScore>();
                ExpansionPlays = new List<ExpansionPlay>();
                Tags = new List<Tag>();
                Duration = 0;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }
        #endregion

        /// <summary>
        /// Lowest total for low-score games, highest otherwise. Returns null with no sheet, no
        /// winner or a manual winner. With no player scores, Max and Min on nullable values give null.
        /// </summary>
        public decimal? GetBestScore()
        {
            if (ScoreSheet == null)
            {
                return null;
            }

            if (ScoreSheet.WinConditionEnum == enWinCondition.NoWinner || ScoreSheet.WinConditionEnum == enWinCondition.Manual)
            {
                return null;
            }

            // Every condition except LowestScore takes the maximum, TargetScore included. For
            // totals 12, 9 and 15, LowestScore returns 9 and HighestScore returns 15.
            decimal? best = null;
            if (ScoreSheet.WinConditionEnum == enWinCondition.LowestScore)
            {
                best = this.PlayerScores.Min(p => p.TotalScore);
            }
            else
            {
                best = this.PlayerScores.Max(p => p.TotalScore);
            }

            return best;
        }

        /// <summary>
        /// Builds per-player stats for this game, limited to the players of this play, each paired
        /// with the best result over everyone. For sheets scored best-of by rounds, round stats are
        /// merged in as well. Role stats are then nested under their player. A play that has never
        /// been saved (ID 0) returns null. The work runs on a worker thread and also stores
        /// PlayOverallStats and RoleStats as side effects.
        /// </summary>
        public async Task<List<PlayerGameStats>> LoadGroupStats(enPlayerStats type,
                                                            List<int> filterTags,
                                                            List<int> filterExpansions,
                                                            List<int> filterPlayerCounts,
                                                            bool combineRoles)
        {
            if (ID == 0)
            {
                return null;
            }

            return await Task.Run(() =>
            {
                // Loads roles on demand, because the role section further down runs only when the
                // game has any.
                if (TaskExtensions.IsNullOrEmpty(Game.Roles))
                {
                    this.Game.Roles = App.Database.GetRoles(this.GameID);
                }

                // The group query passes SortedPlayerIDs, while the matching overall queries pass
                // null in that slot. Results are paired across the queries by StatName.
                List<PlayerGameStats> stats = App.Database.GetPlayerStatsTable(enPlayerStats.ByPlayer, false, this.GameID, this.SortedPlayerIDs, null, null, null, null, true, combineRoles), statsRound = new List<PlayerGameStats>(), statsRoundBest = new List<PlayerGameStats>();
                if (ScoreSheet != null && ScoreSheet.HasRounds && ScoreSheet.RoundScoreEnum == enRoundScore.BestOf)
                {
                    statsRound = App.Database.GetPlayerGroupRoundStats(enPlayerStats.ByPlayer, false, this.GameID, this.SortedPlayerIDs, null, null, null, null, true, combineRoles);
                    statsRoundBest = App.Database.GetPlayerGroupRoundStats(enPlayerStats.ByPlayer, false, this.GameID, null, null, null, null, null, true, combineRoles);
                }
                this.PlayOverallStats = App.Database.GetPlayerStatsTable(enPlayerStats.ByPlayer, false, this.GameID, null, null, null, null, null, true, combineRoles);

                // Falls back to the current sheet when no sheet has been used in a stored play of
                // this game yet.
                List<ScoreSheet> sheets = App.Database.GetUsedScoreSheets(this.GameID);
                if (TaskExtensions.IsNullOrEmpty(sheets))
                {
                    sheets = new List<ScoreSheet>() { ScoreSheet };
                }

                foreach (PlayerGameStats stat in stats)
                {
                    stat.ScoreSheets = sheets;
                    stat.IsGroup = true;

                    // When round stats exist, OverallBest comes from the ungrouped round-best
                    // stats. Otherwise it comes from the matching entry in PlayOverallStats, and
                    // without either match OverallBest is left unchanged.
                    PlayerGameStats roundStat = statsRound.FirstOrDefault((s) => s.StatName.Equals(stat.StatName));
                    if (roundStat != null)
                    {
                        stat.AddRoundStats(roundStat);

                        PlayerGameStats roundStatBest = statsRoundBest.FirstOrDefault((s) => s.StatName.Equals(stat.StatName));
                        if (roundStatBest != null)
                        {
                            roundStatBest.ScoreSheets = sheets;
                            roundStatBest.AddRoundStats(roundStatBest);
                            stat.OverallBest = roundStatBest.Best;
                        }
                    }
                    else if (!TaskExtensions.IsNullOrEmpty(this.PlayOverallStats))
                    {
                        PlayerGameStats overallStat = this.PlayOverallStats.FirstOrDefault((s) => s.StatName.Equals(stat.StatName));
                        if (overallStat != null)
                        {
                            overallStat.ScoreSheets = sheets;
                            stat.OverallBest = overallStat.Best;
                        }
                    }
                }

                if (!TaskExtensions.IsNullOrEmpty(this.Game.Roles))
                {
                    // Role stats for the group are taken without combining roles, even when
                    // combineRoles is set; only the round queries pass combineRoles through.
                    this.RoleStats = App.Database.GetPlayerStatsTable(enPlayerStats.ByRole, true, this.GameID, this.SortedPlayerIDs, null, null, null, null, true, false);
                    if (!TaskExtensions.IsNullOrEmpty(this.RoleStats))
                    {
                        if (ScoreSheet != null && ScoreSheet.HasRounds && ScoreSheet.RoundScoreEnum == enRoundScore.BestOf)
                        {
                            statsRound = App.Database.GetPlayerGroupRoundStats(enPlayerStats.ByRole, true, this.GameID, this.SortedPlayerIDs, null, null, null, null, true, combineRoles);
                            statsRoundBest = App.Database.GetPlayerGroupRoundStats(enPlayerStats.ByRole, true, this.GameID, null, null, null, null, null, true, combineRoles);
                        }
                        List<PlayerGameStats> roleStats = App.Database.GetPlayerStatsTable(enPlayerStats.ByRole, true, this.GameID, null, null, null, null, null, true, false);

                        foreach (PlayerGameStats roleStat in this.RoleStats)
                        {
                            roleStat.ScoreSheets = sheets;
                            roleStat.IsGroup = true;

                            PlayerGameStats roundStat = statsRound.FirstOrDefault((s) => string.Equals(s.StatName, roleStat.StatName));
                            if (roundStat != null)
                            {
                                roleStat.AddRoundStats(roundStat);
                                
                                PlayerGameStats roundStatBest = statsRoundBest.FirstOrDefault((s) => string.Equals(s.StatName, roleStat.StatName));
                                if (roundStatBest != null)
                                {
                                    roundStatBest.ScoreSheets = sheets;
                                    roundStatBest.AddRoundStats(roundStatBest);
                                    roleStat.OverallBest = roundStatBest.Best;
                                }
                            }
                            else if (!TaskExtensions.IsNullOrEmpty(roleStats))
                            {
                                PlayerGameStats roleOverallStat = roleStats.FirstOrDefault((s) => string.Equals(s.StatName, roleStat.StatName));
                                if (roleOverallStat != null)
                                {  
                                    roleOverallStat.ScoreSheets = sheets;
                                    roleStat.OverallBest = roleOverallStat.Best;
                                }
                            }
                        }

                        // Nests each role stat under the player stat whose StatName equals the
                        // role's ParentStatName.
                        foreach (PlayerGameStats stat in stats)
                        {
                            if (this.RoleStats.Any((r) => string.Equals(r.ParentStatName, stat.StatName)))
                            {
                                stat.AddRange(this.RoleStats.Where((r) => r.ParentStatName.Equals(stat.StatName)));
                            }
                        }
                    }
                }

                return stats;
            });
        }

        public async Task LoadDataAsync()
        {
            // Runs LoadData on a pool thread, so its change notices and any alert it shows are
            // raised from that thread.
            await Task.Run(() => { LoadData(); });
        }

        public void LoadData()
        {
            // Loads in a fixed order: game, expansions, tags, sheet, player scores, start player,
            // then location. The start player needs the scores, and the scores need the sheet
            // state. IsDirty is cleared at the end, because setters used along the way, such as
            // GameTitle, mark the play dirty.
            try
            {
                if (Game == null && GameID > 0)
                {
                    this.Game = App.Database.GetGame(GameID);
                    Game.ScoreSheets = App.Database.GetScoreSheets(new List<int>() { this.GameID });
                    Game.SetScoreSheets();
                }

                if (Game == null)
                {
                    // The alert is not awaited, and the method returns with nothing else loaded.
                    App.RootPage.DisplayAlert("No Game", "The game you are creating this play for seems to no longer exist.", "OK");
                    return;
                }

                ExpansionPlays = App.Database.GetExpansionPlays(this);
                OnPropertyChanged(nameof(ExpansionsString));
                OnPropertyChanged(nameof(ExpansionsEditString));

                List<PlayTag> tags = App.Database.GetPlayTags(ID);

                // Tags and TagIDs are replaced only when stored tags exist, so lists set earlier,
                // for example by the constructor, stay as they were when there are none. Duplicate
                // tag names keep only the first.
                if (!TaskExtensions.IsNullOrEmpty(tags))
                {
                    Tags = new List<Tag>();
                    TagIDs = new List<int>();
                    foreach (PlayTag tag in tags)
                    {
                        tag.LoadData();
                        if (tag.Tag != null && !Tags.Any((t) => t.Name.Equals(tag.Tag.Name)))
                        {
                            Tags.Add(tag.Tag);
                            TagIDs.Add(tag.Tag.ID);
                        }
                    }
                }
                OnPropertyChanged(nameof(HasTags));

                // The sheet comes from the stored ScoreSheetID, then from the game's first sheet,
                // then from a blank sheet for this game. Only a sheet read from the database gets
                // its own LoadData.
                if (ScoreSheetID > 0)
                {
                    ScoreSheet = App.Database.GetScoreSheet(this.ScoreSheetID);
                }

                if (Game != null && ScoreSheet == null && Game.ScoreSheets != null && Game.ScoreSheets.Count > 0)
                {
                    ScoreSheet = App.Database.GetScoreSheet(Game.ScoreSheets[0].ID);
                }

                if (ScoreSheet != null)
                {
                    ScoreSheet.LoadData();
                }
                else
                {
                    ScoreSheet = new ScoreSheet { GameID = this.GameID };
                }

                PlayerScores = App.Database.GetPlayerScores(this);
                if (!TaskExtensions.IsNullOrEmpty(PlayerScores))
                {
                    foreach (PlayerScore ps in PlayerScores)
                    {
                        // Each score gets its player, round scores and roles, with roles kept
                        // unique by name, plus a back-reference to this play.
                        ps.Player = App.Database.GetPlayer(ps.PlayerID);
                        ps.RoundScores = App.Database.GetRoundScores(ps.ID);

                        List<PlayerScoreRole> roles = App.Database.GetPlayerScoreRoles(ps.ID);
                        if (!TaskExtensions.IsNullOrEmpty(roles))
                        {
                            ps.Roles = new List<Role>();
                            ps.RoleIDs = new List<int>();
                            foreach (PlayerScoreRole psr in roles)
                            {
                                psr.LoadData();
                                if (psr.Role != null && !ps.Roles.Any((r) => r.Name.Equals(psr.Role.Name)))
                                {
                                    ps.Roles.Add(psr.Role);
                                    ps.RoleIDs.Add(psr.Role.ID);
                                }
                            }
                        }

                        ps.Play = this;
                    }
                }

                SetStartPlayer();

                // The Location setter already copies the name and raises notices. The explicit
                // LocationName assignment also covers a location whose ID had not changed.
                if (LocationID > 0)
                {
                    Location = App.Database.GetLocation(LocationID);
                    OnPropertyChanged(nameof(Location));
                }

                if (Location != null)
                {
                    this.LocationName = Location.Name;
                }

                OnPropertyChanged(nameof(LocationName));
                OnPropertyChanged(nameof(LocationDisplayName));

                IsDirty = false;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Builds PlayerString for each play in the list. Every player score, and every player, is
        /// read from the database at most once per call, and only when some play needs them. With
        /// save set, all plays are then written in a single SaveItems call.
        /// </summary>
        public static void CreateDetailedPlayerStrings(List<Play> plays, bool save = true)
        {
            if (TaskExtensions.IsNullOrEmpty(plays))
            {
                return;
            }

            ILookup<int, PlayerScore> playerScores = null;
            Dictionary<int, Player> dictionaryPlayers = null;
            foreach (Play play in plays)
            {
                string playString = "";
                // Reset first, so a play without scores ends with an empty summary.
                play.PlayerString = playString;

                // Only a play whose scores were never loaded takes the stored ones; an empty list
                // is a play whose players were all removed.
                if (play.PlayerScores == null)
                {
                    if (playerScores == null)
                    {
                        playerScores = App.Database.GetPlayerScores().ToLookup(p => p.PlayID);
                    }

                    if (playerScores.Contains(play.ID))
                    {
                        play.PlayerScores = playerScores[play.ID].ToList();
                    }
                }

                if (TaskExtensions.IsNullOrEmpty(play.PlayerScores))
                {
                    play.PlayerString = playString;
                    continue;
                }

                foreach (PlayerScore ps in play.PlayerScores)
                {
                    if (ps.Player == null)
                    {
                        if (dictionaryPlayers == null)
                        {
                            // Keyed by player ID, so a score with PlayerID 0 or an ID that is no
                            // longer stored keeps a null Player and is left out of the summary.
                            dictionaryPlayers = App.Database.GetPlayers().ToDictionary(p => p.ID, p => p);
                        }

                        if (ps.PlayerID > 0 && dictionaryPlayers.ContainsKey(ps.PlayerID))
                        {
                            ps.Player = dictionaryPlayers[ps.PlayerID];
                        }
                    }
                }

                int anon = 0;
                List<PlayerScore> sortedScores = play.PlayerScores;
                // Turn order is used only when every score has one. If any TurnOrder is 0 or less,
                // the stored order is kept.
                if (sortedScores.All((p) => p.TurnOrder > 0))
                {
                    sortedScores = play.PlayerScores.OrderBy((p) => p.TurnOrder).ToList();
                }
                // Anonymous players are counted instead of named. A named player is underlined
                // when starting and set in a colored strong tag when winning, so player A starting
                // plus winner B gives "<u>A</u>, " followed by B inside the font and strong tags.
                foreach (PlayerScore ps in sortedScores)
                {
                    if (ps.Player != null)
                    {
                        if (ps.Player.IsAnon)
                        {
                            anon++;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(playString))
                            {
                                playString += ", ";
                            }

                            if (ps.StartPlayer)
                            {
                                playString += "<u>";
                            }

                            if (ps.Victory)
                            {
                                playString += "<font color='#67B7DC'><strong>";
                            }

                            playString += ps.Player.Name;

                            if (ps.Victory)
                            {
                                playString += "</strong></font>";
                            }

                            if (ps.StartPlayer)
                            {
                                playString += "</u>";
                            }
                        }
                    }
                }

                if (anon > 0)
                {
                    playString += string.Format(", {0} Anon", anon);
                }

                play.PlayerString = playString;
            }

            if (save)
            {
                App.Database.SaveItems(plays, true);
            }
        }

        /// <summary>
        /// Produces a plain sentence of names, loading scores and players on a worker thread when
        /// they are missing. Anonymous players and the IsMe player are skipped, and " and " goes
        /// before the name only when it belongs to the last score in the list.
        /// </summary>
        public async Task<string> PlayersDisplayString()
        {
            string s = "";

            if (PlayerScores == null)
            {
                await Task.Run(() =>
                {
                    PlayerScores = App.Database.GetPlayerScores(this);
                    if (!TaskExtensions.IsNullOrEmpty(PlayerScores))
                    {
                        foreach (PlayerScore ps in PlayerScores)
                        {
                            if (ps.Player == null && ps.PlayerID > 0)
                            {
                                ps.Player = App.Database.GetPlayer(ps.PlayerID);
                            }
                        }
                    }
                });
            }

            if (TaskExtensions.IsNullOrEmpty(PlayerScores))
            {
                return s;
            }

            int i = 0;
            foreach (PlayerScore ps in this.PlayerScores)
            {
                // i counts every score, skipped ones included. Named A, B and C give "A, B and C".
                // For A, then the IsMe player, then C, the second score is skipped and the third
                // gets " and ", giving "A and C".
                i++;
                if (ps.Player != null && !ps.Player.IsAnon && !ps.Player.IsMe)
                {
                    if (!string.IsNullOrEmpty(s) && i < PlayerScores.Count)
                    {
                        s += ", ";
                    }

                    if (!string.IsNullOrEmpty(s) && i == PlayerScores.Count)
                    {
                        s += " and ";
                    }

                    s += ps.Player.Name;
                }
            }

            return s;
        }

        public void SetSortedPlayerIDs()
        {
            // For scores with player IDs 7, 3 and 12, where 12 is anonymous, the result is "3,7".
            // Unloaded players and ID 0 are left out as well.
            SortedPlayerIDs = "";
            if (!TaskExtensions.IsNullOrEmpty(this.PlayerScores))
            {
                foreach (PlayerScore ps in this.PlayerScores.OrderBy((ps) => ps.PlayerID))
                {
                    if (ps.Player != null && ps.Player.ID != 0 && !ps.Player.IsAnon)
                    {
                        if (!string.IsNullOrEmpty(SortedPlayerIDs))
                        {
                            SortedPlayerIDs += ",";
                        }
                        SortedPlayerIDs += ps.Player.ID.ToString();
                    }
                }
            }
        }

        public void SetStartPlayer(bool forceSetTeam = false)
        {
            // Clears StartPlayer when there are no scores or the sheet has no start player; a null
            // sheet does not clear it.
            if (TaskExtensions.IsNullOrEmpty(PlayerScores) || (ScoreSheet != null && !ScoreSheet.HasStartPlayer))
            {
                StartPlayer = null;
                return;
            }

            string team = "";
            List<string> players = new List<string>();
            foreach (PlayerScore ps in this.PlayerScores)
            {
                if (ps.StartPlayer)
                {
                    team = ps.Team;
                    players.Add(ps.Player.Name);
                }
            }

            // The team is taken from the last start player found. Two start players on a team give
            // the team name. A single start player gives that player's name, unless forceSetTeam
            // is set and the player has a team. With no start player, neither branch runs and
            // StartPlayer keeps its earlier value.
            if (!string.IsNullOrEmpty(team) && (players.Count > 1 || forceSetTeam))
            {
                StartPlayer = team;
            }
            else if (players.Count > 0)
            {
                StartPlayer = players[0];
            }
        }

        public override string ToString()
        {
            // Includes bold markup around the title for views that render it.
            return $"{DateString} - <b>{GameTitle}</b>";
        }

        public async ValueTask PreFill()
        {
            try
            {
                // Picks the play to copy from. The latest play of this game is used unless it is
                // more than 12 hours old and some play of any game is less than 12 hours old. With
                // no play of this game, the latest play of any game is used. For example, a last
                // play of this game three days ago and a play of another game two hours ago
                // selects the latter.
                Play latestPlay = App.Database.GetLatestPlay(this.GameID);
                if (latestPlay != null)
                {
                    if ((DateTime.Now - latestPlay.DateTime).TotalHours > 12)
                    {
                        Play globalLast = App.Database.GetLatestPlay();
                        if (globalLast != null)
                        {
                            if ((DateTime.Now - globalLast.DateTime).TotalHours < 12)
                            {
                                latestPlay = globalLast;
                            }
                        }
                    }
                }
                else
                {
                    latestPlay = App.Database.GetLatestPlay();
                }

                if (latestPlay != null)
                {
                    // The stored row alone has no children, so they are loaded before copying.
                    await latestPlay.LoadDataAsync();

                    // The sheet, roles and expansions belong to a specific game, so they are
                    // copied only from a play of the same game. Players and location are copied
                    // from either.
                    if (latestPlay.GameID == this.GameID)
                    {
                        ScoreSheet = latestPlay.ScoreSheet;
                    }
                    Location = latestPlay.Location;
                    PlayerScores = new List<PlayerScore>();
                    foreach (PlayerScore ps in latestPlay.PlayerScores)
                    {
                        // Creates a fresh score for the same player against this play's sheet; no
                        // totals or victories are carried over.
                        PlayerScore newPs = new PlayerScore(this, ps.Player, ScoreSheet);
                        if (latestPlay.GameID == this.GameID)
                        {
                            newPs.Roles = ps.Roles;
                        }
                        PlayerScores.Add(newPs);
                    }

                    if (latestPlay.GameID == this.GameID && latestPlay.ExpansionPlays != null)
                    {
                        this.ExpansionPlays = new List<ExpansionPlay>();
                        foreach (ExpansionPlay ep in latestPlay.ExpansionPlays)
                        {
                            if (ep?.Game != null)
                            {
                                // Takes this play's ID, which is 0 while the play is unsaved.
                                ExpansionPlay newEp = new ExpansionPlay(ep.Game, ID);
                                ExpansionPlays.Add(newEp);
                            }
                        }
                        OnPropertyChanged(nameof(ExpansionsString));
                        OnPropertyChanged(nameof(ExpansionsEditString));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        bool isBusy = false;
        /// <summary>
        /// Runs Save on a worker thread inside one database transaction. While a call is running,
        /// isBusy makes a second call return at once without saving. The finally block clears the
        /// flag after the save completes or throws.
        /// </summary>
        public async ValueTask SaveInTransaction(bool notifyOnError, bool isSavingActive)
        {
            if (isBusy)
            {
                return;
            }
            isBusy = true;
            try
            {
                await Task.Run(() =>
                {
                    Database.RunInTransaction(() =>
                    {
                        Save(notifyOnError, isSavingActive);
                    });
                });
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Saves the play row and brings its expansion rows in line with ExpansionPlays. A play
        /// that has never been saved gets only its row, and a new play without a Game is not saved
        /// at all.
        /// </summary>
        public void SaveExpansionPlays()
        {
            try
            {
                bool isNew = ID <= 0;
                if (Game == null && isNew)
                {
                    return;
                }

                App.Database.SaveItem(this);
                
                List<Base> saveItems = new List<Base>();
                if (!isNew)
                {
                    // expansions
                    List<ExpansionPlay> originalExpansions = App.Database.GetExpansionPlays(this);
                    if (!TaskExtensions.IsNullOrEmpty(ExpansionPlays))
                    {
                        foreach (ExpansionPlay ep in ExpansionPlays)
                        {
                            // Stored expansions are written only when dirty. New ones are created,
                            // and their game is saved with them, while stored ones that were
                            // removed are deleted and their game saved. The create call here
                            // passes no counting argument, unlike Save.
                            if (!TaskExtensions.IsNullOrEmpty(originalExpansions) && originalExpansions.Any((exp) => exp.ID == ep.ID))
                            {
                                if (ep.IsDirty)
                                {
                                    saveItems.Add(ep);
                                }
                                continue;
                            }

                            ep.Create(this);
                            saveItems.Add(ep.Game);
                            saveItems.Add(ep);
                        }
                    }

                    if (!TaskExtensions.IsNullOrEmpty(originalExpansions))
                    {
                        foreach (ExpansionPlay ep in originalExpansions)
                        {
                            if (!ExpansionPlays.Any((exp) => exp.ID == ep.ID))
                            {
                                ep.Delete();
                                saveItems.Add(ep.Game);
                            }
                        }
                    }
                }

                App.Database.SaveItems(saveItems, false);

                IsDirty = false;
                    }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        public void Save(bool notifyOnError = true, bool isSavingActive = false)
        {
            try
            {
                // ID is 0 or less until the first SaveItem, so isNew has to be read before that
                // call. A play is counted in its game and players once, when it is first saved
                // other than in progress.
                bool isNew = ID <= 0;
                // isUncounted is true for a new play or one stored in progress.
                bool isUncounted = isNew || IsUncounted;
                // A new play saved normally is counted. A new play saved in progress is stored
                // uncounted. Finishing an uncounted play then counts it, and an already counted
                // play is never counted again.
                bool isCounting = isUncounted && !isSavingActive;
                if (Game == null && isNew)
                {
                    return;
                }

                // A location that was never saved (ID 0) is inserted first, so its ID can go into
                // LocationID.
                if (Location != null)
                {
                    if (Location.ID == 0)
                    {
                        App.Database.SaveItem(Location);
                    }

                    LocationID = Location.ID;
                    LocationName = Location.Name;
                }

                // Ensures a list, since every loop below iterates it and PlayerCount reads its
                // count.
                if (PlayerScores == null)
                {
                    PlayerScores = new List<PlayerScore>();
                }

                if (ScoreSheet != null)
                {
                    ScoreSheetID = ScoreSheet.ID;

                    // CoopVictory is only ever set to true here, never cleared. The setter copies
                    // the value to every player score only when it changes, so the scores (which
                    // the player string below reads) are given the co-op result here.
                    if (ScoreSheet.IsCoop && PlayerScores.Count > 0)
                    {
                        // With four co-op scores all marked as victories, CoopVictory becomes
                        // true. With three of four marked, CoopVictory keeps its current value,
                        // and that value is copied to all four scores.
                        if (PlayerScores.Count(ps => ps.Victory) == PlayerScores.Count)
                        {
                            CoopVictory = true;
                        }
                        PlayerScores.ForEach(ps => ps.Victory = CoopVictory);
                    }
                }

                // PlayerCount counts anonymous players, while SortedPlayerIDs leaves them out.
                PlayerCount = PlayerScores.Count;
                SetSortedPlayerIDs();
                if (Game != null)
                {
                    GameID = Game.ID;
                    GameTitle = Game.Title;
                }

                if (ScoreSheet != null && !ScoreSheet.HasStartPlayer)
                {
                    StartPlayer = null;
                }

                // Passes false, because the play row is written just below.
                CreateDetailedPlayerStrings(new List<Play>() { this }, false);

                // Stays true only while an uncounted play is saved in progress again; it is
                // cleared once the play is counted.
                IsUncounted = isUncounted && isSavingActive;
                App.Database.SaveItem(this);

                List<Base> saveItems = new List<Base>();

                // Scores without a loaded Player are skipped. Each saved score receives whether
                // the play already existed and whether this save counts it, and its player row
                // goes into the batch.
                foreach (PlayerScore ps in PlayerScores)
                {
                    if (ps.Player != null)
                    {
                        ps.Save(this, !isNew, isCounting);
                        saveItems.Add(ps.Player);
                    }
                }
                
                // save game
                if (isCounting)
                {
                    // Counts each play once; Delete undoes this with PlayCount--.
                    Game.PlayCount++;
                    // LastPlayDateTime only moves forward, so counting an older play leaves the
                    // newer date in place.
                    if (DateTime > Game.LastPlayDateTime)
                    {
                        Game.LastPlayDateTime = DateTime;
                    }
                    saveItems.Add(Game);
                }

                // A new play has no stored children, so every expansion is created. Every tag gets
                // a PlayTag, using the ID the SaveItem call above has just assigned.
                if (isNew)
                {
                    // expansions
                    if (!TaskExtensions.IsNullOrEmpty(ExpansionPlays))
                    {
                        foreach (ExpansionPlay ep in ExpansionPlays)
                        {
                            ep.Create(this, !IsUncounted);

                            // On iOS, and while the play is stored uncounted, the expansion game
                            // row is not added to the batch.
                            if (!IsUncounted && Device.RuntimePlatform != Device.iOS)
                            {
                                saveItems.Add(ep.Game);
                            }
                            saveItems.Add(ep);
                        }
                    }

                    // tags
                    if (!TaskExtensions.IsNullOrEmpty(Tags))
                    {
                        foreach (Tag tag in Tags)
                        {
                            PlayTag pt = new PlayTag()
                            {
                                PlayID = this.ID,
                                TagID = tag.ID,
                            };
                            saveItems.Add(pt);
                        }
                    }
                }
                else
                {
                    // expansions
                    List<ExpansionPlay> originalExpansions = App.Database.GetExpansionPlays(this);
                    if (!TaskExtensions.IsNullOrEmpty(ExpansionPlays))
                    {
                        foreach (ExpansionPlay ep in ExpansionPlays)
                        {
                            // A stored expansion is counted with the play when the play is counted.
                            if (!isCounting && !TaskExtensions.IsNullOrEmpty(originalExpansions) && originalExpansions.Any((exp) => exp.ID == ep.ID))
                            {
                                if (ep.IsDirty)
                                {
                                    saveItems.Add(ep);
                                }
                                continue;
                            }

                            ep.Create(this, !IsUncounted);

                            if (!IsUncounted && Device.RuntimePlatform != Device.iOS)
                            {
                                saveItems.Add(ep.Game);
                            }
                            saveItems.Add(ep);
                        }
                    }

                    if (!TaskExtensions.IsNullOrEmpty(originalExpansions))
                    {
                        foreach (ExpansionPlay ep in originalExpansions)
                        {
                            if (!ExpansionPlays.Any((exp) => exp.ID == ep.ID))
                            {
                                ep.Delete();
                                // As for a removed player below: a play not yet counted never
                                // added to the expansion's count.
                                if (isUncounted)
                                {
                                    ep.Game.ExpansionPlayCount++;
                                }

                                if (Device.RuntimePlatform != Device.iOS)
                                {
                                    saveItems.Add(ep.Game);
                                }
                            }
                        }
                    }
                    
                    // tags
                    if (Tags == null)
                    {
                        Tags = new List<Tag>();
                    }

                    // Removed tags are deleted right away, while added ones go into the batch
                    // written at the end.
                    List<PlayTag> originalTags = App.Database.GetPlayTags(this.ID);
                    if (!TaskExtensions.IsNullOrEmpty(originalTags))
                    {
                        foreach (PlayTag playTag in originalTags)
                        {
                            if (!Tags.Any((t) => t.ID == playTag.TagID))
                            {
                                playTag.Delete();
                            }
                        }
                    }

                    foreach (Tag tag in Tags)
                    {
                        if (TaskExtensions.IsNullOrEmpty(originalTags) || !originalTags.Any((t) => t.TagID == tag.ID))
                        {
                            PlayTag pt = new PlayTag()
                            {
                                PlayID = this.ID,
                                TagID = tag.ID,
                            };
                            saveItems.Add(pt);
                        }
                    }

                    // player scores
                    List<PlayerScore> originalPlayerScores = App.Database.GetPlayerScores(this);
                    if (!TaskExtensions.IsNullOrEmpty(originalPlayerScores))
                    {
                        foreach (PlayerScore playerScore in originalPlayerScores)
                        {
                            if (!PlayerScores.Any((ps) => ps.ID == playerScore.ID))
                            {
                                playerScore.Delete();
                                // Delete takes the play from the player's count, which a play
                                // not yet counted never added.
                                if (isUncounted)
                                {
                                    playerScore.Player.PlayCount++;
                                }
                                saveItems.Add(playerScore.Player);
                            }
                        }
                    }

                    // Only scores with no stored row are saved again here, and their players are
                    // added to the batch.
                    foreach (PlayerScore playerScore in PlayerScores)
                    {
                        if (TaskExtensions.IsNullOrEmpty(originalPlayerScores) || !originalPlayerScores.Any((ps) => ps.ID == playerScore.ID))
                        {
                            playerScore.Save(this, true);
                            saveItems.Add(playerScore.Player);
                        }
                    }
                }

                // One batch for all players, games, expansion plays and tags collected above.
                App.Database.SaveItems(saveItems, false);

                IsDirty = false;
            }
            catch (Exception ex)
            {
                // Failures are logged only when notifyOnError is set; either way the exception
                // stops here. Clearing isBusy lets the next SaveInTransaction run.
                if (notifyOnError)
                {
                    Log.WriteError(ex);
                }

                isBusy = false;
            }
        }

        /// <summary>
        /// Inside one transaction on a worker thread, this removes the play, reverses the game
        /// count and last-play date, and deletes the scores, tags and expansion plays. It saves the
        /// game and the expansion games together. BGG.DeletePlay runs only after the transaction,
        /// with the play's BGG id and the expansions' ids; the list can be empty.
        /// </summary>
        public async Task Delete()
        {
            List<int> BGGIDs = new List<int>();
            await Task.Run(() =>
            {
                Database.RunInTransaction(() =>
                {
                    // need to delete play on bgg
                    if (BGGID == 0)
                    {
                        // Reads the stored BGGID when the one in memory is 0; the query takes the
                        // ID as a bound parameter.
                        BGGID = Database.ExecuteScalar<int>($"SELECT BGGID FROM Play WHERE ID = ?", new object[] { ID });
                    }

                    if (BGGID > 0)
                    {
                        BGGIDs.Add(BGGID);
                    }

                    App.Database.DeleteItem(this);

                    if (Game == null && GameID > 0)
                    {
                        Game = App.Database.GetGame(GameID);
                    }

                    // Runs after DeleteItem, so the deleted play is no longer found. With no plays
                    // left, the date resets to DateTime(0), the minimum value.
                    Play latestPlay = App.Database.GetLatestPlay(GameID);
                    if (latestPlay == null)
                    {
                        Game.LastPlayDateTime = new DateTime(0);
                    }
                    else
                    {
                        Game.LastPlayDateTime = latestPlay.DateTime;
                    }
                    Game.PlayCount--;

                    List<Base> SaveItems = new List<Base>() { Game };

                    // Each score's Delete is also what reduces its player's count.
                    foreach (PlayerScore ps in PlayerScores)
                    {
                        ps.Delete();
                    }

                    foreach (PlayTag playTag in App.Database.GetPlayTags(this.ID))
                    {
                        playTag.Delete();
                    }

                    if (!TaskExtensions.IsNullOrEmpty(ExpansionPlays))
                    {
                        foreach (ExpansionPlay ep in ExpansionPlays)
                        {
                            // need to delete play on bgg
                            if (ep.BGGID == 0)
                            {
                                ep.BGGID = Database.ExecuteScalar<int>($"SELECT BGGID FROM ExpansionPlay WHERE ID = ?", new object[] { ep.ID });
                            }

                            if (ep.BGGID > 0)
                            {
                                BGGIDs.Add(ep.BGGID);
                            }

                            ep.Delete();
                            SaveItems.Add(ep.Game);
                        }
                    }

                    App.Database.SaveItems(SaveItems, false);
                });
            });

            await BGG.DeletePlay(BGGIDs);
        }

        /// <summary>
        /// An overload with a flag, not an override of object.Equals. A different game always means
        /// unequal. With useBGGID, a shared positive BGGID means equal. Otherwise location, player
        /// count and, when the other play has one, player string must all match. For example, same
        /// game, same location, three players each, and an empty PlayerString on the other play
        /// compares equal.
        /// </summary>
        public bool Equals(Play play, bool useBGGID)
        {
            if (GameID != play.GameID)
            {
                return false;
            }

            if (useBGGID && BGGID > 0 && BGGID == play.BGGID)
            {
                return true;
            }

            if (LocationID != play.LocationID)
            {
                return false;
            }

            if (PlayerCount != play.PlayerCount)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(play.PlayerString) && !string.Equals(PlayerString, play.PlayerString))
            {
                return false;
            }

            return true;
        }
    }
}
