/*
 * Models a board game as both a stored row and a bindable object: setters raise change
 * notifications and set IsDirty, while members marked SQLite.Ignore and JsonIgnore are display
 * values worked out from stored ones. LoadData fills the related lists (expansions, score sheets,
 * roles, tags) from App.Database, and Save or SaveInTransaction writes them back, linking base
 * games and expansions through ObjectGroup rows keyed by GroupID. A date-range picker
 * (SelectedDateOption, SelectedDate, SelectedDateTo) drives DateFrom, DateTo and ChartStepSize,
 * and GetDateRange supplies its option list. LoadStats reads the plays in that range on a
 * background task, applies PlayerFilter and fills the chart dictionaries and summary strings.
 * Delete removes dependent rows before the game row itself.
 */
using Newtonsoft.Json;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PelveRa
{
    /// <summary>
    /// ID, IsDirty and OnPropertyChanged are not declared here and come through Base; most stored
    /// setters below only notify and mark the game dirty when the value actually changes.
    /// </summary>
    public class Game : Base
    {
        /// <summary>
        /// Each member is a separate bit, so several statuses combine into one value; BGGStatusEnum
        /// builds that value from the boolean properties of the same names.
        /// </summary>
        [Flags]
        public enum enBGGStatus
        {
            None = 0,
            IsOwned = 0x1,
            PrevOwned = 0x2,
            ForTrade = 0x4,
            WantinTrade = 0x8,
            WantToPlay = 0x10,
            WantToBuy = 0x20,
            Preordered = 0x40,
            WishList = 0x80,
            /// <summary>
            /// Not a stored flag: BGGStatusEnum sets this bit exactly when IsOwned is false, as the
            /// complement of IsOwned.
            /// </summary>
            NotOwned = 0x100,
        }

        /// <summary>
        /// Both is numerically Base plus Expansion, but the enum has no Flags attribute, so values
        /// are compared with == as GameTypeImage does. Unknown is an alias of NotSet, so both names
        /// mean 0.
        /// </summary>
        public enum enGameType
        {
            NotSet = 0,
            Base = 1,
            Expansion = 2,
            Both = 3,
            Unknown = NotSet,
        }

        /// <summary>
        /// Rebuilt at the end of LoadStats with a "Win" and a "Lose" entry when the co-op query
        /// returns any plays; left empty otherwise.
        /// </summary>
        public StatDictionary CoopWinStats;
        /// <summary>
        /// Chart series built from the LoadStats time buckets; each inner list is one series of
        /// (date, play count) points, grouped by year or by month depending on ChartStepSize.
        /// </summary>
        public List<List<DataPoint>> LastMonthPlaysData;
        /// <summary>
        /// Counts how often each player name appears in the counted plays; recreated on every
        /// LoadStats run.
        /// </summary>
        public PlayedWithStatDictionary PlayersData;
        public StatDictionary LocationPieChartData;
        public StatDictionary PlayerCountPieChartData;
        public StatDictionary DaysOfWeekChartData;
        public StatDictionary RoleScores;
        /// <summary>
        /// Histogram of whole days between consecutive counted plays, keyed by the day count as a
        /// string.
        /// </summary>
        public DaysBetweenStatDictionary DaysBetweenPlays;
        /// <summary>
        /// When set and it has selected players, LoadStats drops any play that does not match its
        /// Type (Exact, All, Any or Only).
        /// </summary>
        public PlayerFilter PlayerFilter;
        /// <summary>
        /// PlayIDs holds only the plays that fed the statistics (not IgnoreWinStats) and is passed
        /// to the co-op query; FullPlayIDs holds every play that passed the player filter.
        /// </summary>
        public List<int> PlayIDs;
        public List<int> FullPlayIDs;
        public bool StatsNeedRefreshing;

        [SQLite.Ignore, JsonIgnore]
        public double PickerVote { get; set; } = 1;
        
        /// <summary>
        /// Held in seconds, as AverageDurationString and TotalDurationString read it through
        /// TimeSpan.FromSeconds.
        /// </summary>
        int averageDuration;
        [JsonIgnore]
        public int AverageDuration
        {
            get { return averageDuration; }
            set
            {
                if (averageDuration != value)
                {
                    averageDuration = value;
                    OnPropertyChanged();
                    // Both duration strings derive from this value, so bindings to them are told
                    // to refresh too.
                    OnPropertyChanged("AverageDurationString");
                    OnPropertyChanged("TotalDurationString");
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string AverageDurationString
        {
            get
            {
                // Worked example: 5400 seconds gives "1 h 30 m", 2700 gives "45 m"; zero or a
                // negative value gives an empty string.
                if (AverageDuration > 0)
                {
                    TimeSpan time = TimeSpan.FromSeconds(AverageDuration);
                    if (time.Hours == 0)
                        return string.Format("{0:%m} m", time);
                    return string.Format("{0:%h} h {0:%m} m", time);
                }
                return "";
            }
        }
        int bggID;
        public int BGGID
        {
            get { return bggID; }
            set
            {
                if (bggID != value)
                {
                    bggID = value;
                    // A changed BGG ID marks the game for saving; SyncImage also reads it.
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public enBGGStatus BGGStatusEnum
        {
            get
            {
                // Exactly one of IsOwned and NotOwned is always set, so the result is never None.
                enBGGStatus retVal = enBGGStatus.None;
                if (IsOwned)
                    retVal |= enBGGStatus.IsOwned;
                if (!IsOwned)
                    retVal |= enBGGStatus.NotOwned;
                if (PrevOwned)
                    retVal |= enBGGStatus.PrevOwned;
                if (ForTrade)
                    retVal |= enBGGStatus.ForTrade;
                if (WantinTrade)
                    retVal |= enBGGStatus.WantinTrade;
                if (WantToPlay)
                    retVal |= enBGGStatus.WantToPlay;
                if (WantToBuy)
                    retVal |= enBGGStatus.WantToBuy;
                if (Preordered)
                    retVal |= enBGGStatus.Preordered;
                if (WishList)
                    retVal |= enBGGStatus.WishList;
                return retVal;
            }
        }
        int collectionID;
        public int CollectionID
        {
            get { return collectionID; }
            set
            {
                // Marks the game dirty but raises no change notification; StatusImage reads it to
                // tell whether the game is in the BGG collection.
                if (collectionID != value)
                {
                    collectionID = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// False shows the average duration, true shows the total across all plays.
        /// </summary>
        bool durationStringToggle = false;
        [SQLite.Ignore, JsonIgnore]
        public string DurationString
        {
            get
            {
                if (DurationStringToggle)
                {
                    return TotalDurationString;
                }
                return AverageDurationString;
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public bool DurationStringToggle
        {
            get => durationStringToggle;
            // Notifies DurationString on every set, even when the value is unchanged.
            set
            {
                durationStringToggle = value;
                OnPropertyChanged("DurationString");
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public List<int> ExpansionIDs { get; set; }
        [JsonIgnore]
        public int ExpansionPlayCount { get; set; }
        [JsonIgnore]
        public DateTime EarliestDate = DateTime.Now;

        [SQLite.Ignore, JsonIgnore]
        public List<Game> Expansions { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HasExpansions
        {
            get
            {
                // Relies on the constructor and LoadData keeping Expansions assigned.
                return !Expansions.IsNullOrEmpty();
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string ExpansionsEditString
        {
            get
            {
                // Falls back to a prompt text when there are no expansion names to show.
                if (!string.IsNullOrEmpty(ExpansionsString))
                {
                    return ExpansionsString;
                }
                return "Select Expansions...";
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public string ExpansionsString
        {
            get
            {
                // Joins each expansion's short title with newlines; for example two expansions
                // give "Seafarers\nCities" with no trailing newline.
                if (Expansions.IsNullOrEmpty())
                    return "";
                string retVal = "";
                foreach (Game exp in Expansions)
                {
                    // Skips any entry whose ID equals this game's own, so the game never lists
                    // itself as its own expansion.
                    if (exp.ID != ID)
                    {
                        if (!string.IsNullOrEmpty(retVal))
                            retVal += "\n";
                        retVal += exp.ExpansionTitle;
                    }
                }
                return retVal;
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public string ExpansionTitle
        {
            get
            {
                // Splits on colon, hyphen and en dash and keeps the last piece, trimmed; for
                // example "Base: Big Box - Promo" gives "Promo", and a title with none of these
                // gives the whole title trimmed.
                char[] sep = { ':', '-', '–' };
                string[] split = Title.Split(sep);
                if (split.Length == 0)
                    return Title;
                else
                    return split[split.Length - 1].Trim();
            }
        }

        public bool ForTrade { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public List<Tag> GameTags { get; set; }
        /// <summary>
        /// Serialized to JSON but not stored as a column; LoadData rebuilds it from the GameTag
        /// link rows.
        /// </summary>
        [SQLite.Ignore]
        public List<int> GameTagIDs { get; set; }
        /// <summary>
        /// Newtonsoft.Json calls ShouldSerialize plus the property name to decide whether to write
        /// it, so a null or empty list is left out of the JSON; the same applies to Roles and Tags
        /// below.
        /// </summary>
        public bool ShouldSerializeGameTagIDs()
        {
            return !GameTagIDs.IsNullOrEmpty();
        }

        string gameTagString;
        [JsonIgnore]
        public string GameTagString
        {
            get
            {
                if (!string.IsNullOrEmpty(gameTagString))
                {
                    // Only the displayed form is changed: a stored "a,b" reads back as "a, b",
                    // while the field keeps the raw comma-separated text.
                    return gameTagString.Replace(",", ", ");
                }
                return "";
            }
            set
            {
                if (gameTagString != value)
                {
                    gameTagString = value;
                    OnPropertyChanged();
                }
            }
        }

        string gameTagIDString;
        [JsonIgnore]
        public string GameTagIDString
        {
            get
            {
                return gameTagIDString;
            }
            set
            {
                if (gameTagIDString != value)
                {
                    gameTagIDString = value;
                    // Appends the parsed IDs to any already in GameTagIDs without clearing them;
                    // for example "3,7" adds 3 and 7. int.Parse throws if any comma-separated
                    // piece is not a whole number.
                    if (GameTagIDs == null)
                        GameTagIDs = new List<int>();
                    foreach (string tagID in value.Split(',').ToList())
                    {
                        GameTagIDs.Add(int.Parse(tagID));
                    }
                    OnPropertyChanged();
                }
            }
        }
        public int GroupID { get; set; }

        /// <summary>
        /// Raw integer stored in the database; GameTypeEnum converts it to and from enGameType.
        /// </summary>
        int gameType = 0;
        public int GameType
        {
            get => gameType;
            set
            {
                if (gameType != value)
                {
                    gameType = value;
                    OnPropertyChanged();
                    // GameTypeImage depends on this value, so its binding is refreshed as well.
                    OnPropertyChanged("GameTypeImage");
                    IsDirty = true;
                }
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public enGameType GameTypeEnum
        {
            // Enum.Parse accepts a numeric string even when no member has that value, so for
            // example 5 yields (enGameType)5, which GameTypeImage maps to an empty string.
            get => (enGameType)Enum.Parse(typeof(Game.enGameType), GameType.ToString(), true);
            set => GameType = (int)value;
        }
        
        [SQLite.Ignore, JsonIgnore]
        public string GameTypeImage
        {
            get
            {
                // Base, Expansion and Both each map to their own icon; NotSet and any undefined
                // value get no image.
                if (GameTypeEnum == enGameType.Expansion)
                {
                    return "gameTypeExpansion.png";
                }
                else if (GameTypeEnum == enGameType.Both)
                {
                    return "gameTypeBoth.png";
                }
                else if (GameTypeEnum == enGameType.Base)
                {
                    return "gameTypeBase.png";
                }
                return "";
            }
        }

        string image;
        public string Image
        {
            get { return image; }
            set
            {
                if (image != value)
                {
                    image = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Display-only error text; it raises a notification but does not mark the game dirty.
        /// </summary>
        string updateDataError;
        [SQLite.Ignore, JsonIgnore]
        public string UpdateDataError
        {
            get { return updateDataError; }
            set
            {
                if (updateDataError != value)
                {
                    updateDataError = value;
                    OnPropertyChanged();
                }
            }
        }
        bool isCollectionSynced;
        public bool IsCollectionSynced
        {
            get { return isCollectionSynced; }
            set
            {
                // Marks the game dirty but raises no notification; SyncImage reads it together
                // with BGGID.
                if (isCollectionSynced != value)
                {
                    isCollectionSynced = value;
                    IsDirty = true;
                }
            }
        }
        bool isInCollection;
        public bool IsInCollection
        {
            get { return isInCollection; }
            set
            {
                if (isInCollection != value)
                {
                    isInCollection = value;
                    IsDirty = true;
                }
            }
        }
        bool isLastHIndex;
        [SQLite.Ignore, JsonIgnore]
        public bool IsLastHIndex
        {
            // Reads true only when ShowHIndexLine is also set; the setter stores its flag on its
            // own and raises no notification.
            get { return isLastHIndex && ShowHIndexLine; }
            set
            {
                if (isLastHIndex != value)
                {
                    isLastHIndex = value;
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public bool ShowHIndexLine { get; set; }

        /// <summary>
        /// New games start as owned, so BGGStatusEnum reports IsOwned and StatusImage shows the
        /// owned icon until this is cleared.
        /// </summary>
        bool isOwned = true;
        public bool IsOwned
        {
            get { return isOwned; }
            set
            {
                if (isOwned != value)
                {
                    isOwned = value;
                    OnPropertyChanged();
                    IsDirty = true;
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public bool IsSyncing { get; set; }
        /// <summary>
        /// Shared guard: SaveInTransaction sets it for the length of a save, and both its finally
        /// block and the catch in Save clear it.
        /// </summary>
        bool isBusy;
        /// <summary>
        /// The last play date is kept as text; LastPlayDateTime parses it and writes it back
        /// through this setter.
        /// </summary>
        string lastPlayDate;
        public string LastPlayDate
        {
            get => lastPlayDate;
            set
            {
                if (lastPlayDate != value)
                {
                    lastPlayDate = value;
                    IsDirty = true;
                    OnPropertyChanged();
                    OnPropertyChanged("LastPlayDisplayDate");
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public DateTime LastPlayDateTime
        {
            get
            {
                // Text that is null or unparseable yields new DateTime(0), which equals
                // DateTime.MinValue, so LastPlayDisplayDate then shows nothing.
                if (DateTime.TryParse(LastPlayDate, out DateTime date))
                    return date;
                else
                    return new DateTime(0);
            }
            set
            {
                // Goes through the LastPlayDate setter, so the game is marked dirty and
                // LastPlayDisplayDate is refreshed.
                LastPlayDate = value.ToSQL();
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string LastPlayDisplayDate
        {
            get
            {
                if (LastPlayDateTime > DateTime.MinValue)
                {
                    // Shown as day, abbreviated month and four-digit year; the MinValue fallback
                    // from LastPlayDateTime gives an empty string.
                    return LastPlayDateTime.ToString("dd MMM yyyy");
                }
                return "";
            }
        }

        [JsonIgnore]
        public int LocationCount { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HideLocationCount { get; set; }
        int maxPlayers;
        public int MaxPlayers
        {
            get { return maxPlayers; }
            set
            {
                if (maxPlayers != value)
                {
                    maxPlayers = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        int minPlayers;
        public int MinPlayers
        {
            get { return minPlayers; }
            set
            {
                if (minPlayers != value)
                {
                    minPlayers = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        string notes;
        public string Notes
        {
            get { return notes; }
            set
            {
                if (notes != value)
                {
                    notes = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// LoadStats sets this to the plays recorded against this game's own ID only; plays of
        /// other game IDs go to ExpansionPlayCount.
        /// </summary>
        int playCount;
        [JsonIgnore]
        public int PlayCount
        {
            get => playCount;
            set
            {
                if (playCount != value)
                {
                    playCount = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Number of distinct player IDs among the counted plays' scores, set by LoadStats.
        /// </summary>
        [JsonIgnore]
        public int PlayerCount { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HidePlayerCount { get; set; }
        /// <summary>
        /// LoadStats adds this to the duration sum for any play whose own Duration is zero or less.
        /// </summary>
        public int PlayingTime { get; set; }

        [SQLite.Ignore, JsonIgnore]
        public List<Play> Plays { get; private set; }
        public bool Preordered { get; set; }
        public bool PrevOwned { get; set; }

        [SQLite.Ignore]
        public List<Role> Roles { get; set; }
        public bool ShouldSerializeRoles()
        {
            return !Roles.IsNullOrEmpty();
        }
        /// <summary>
        /// Serialized to JSON but not stored as a column; the constructor and SetScoreSheets keep
        /// at least one sheet in the list so ScoreSheets[0] can be read.
        /// </summary>
        [SQLite.Ignore]
        public List<ScoreSheet> ScoreSheets { get; set; }
        bool showCoopWinStats = false;
        [SQLite.Ignore, JsonIgnore]
        public bool ShowCoopWinStats
        {
            get { return showCoopWinStats; }
            set
            {
                if (showCoopWinStats != value)
                {
                    showCoopWinStats = value;
                    OnPropertyChanged();
                }
            }
        }
        string startPlayerWins;
        [SQLite.Ignore, JsonIgnore]
        public string StartPlayerWins
        {
            // Set by LoadStats to a percentage with counts, or to null when no start player won in
            // the counted plays.
            get => startPlayerWins;
            set
            {
                if (startPlayerWins != value)
                {
                    startPlayerWins = value;
                    OnPropertyChanged();
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string SortTitle
        {
            get
            {
                // Strips a leading ignored article followed by a space, comparing in lower case;
                // with "The", "The Castles" sorts as "Castles" but "Theseus" is left whole. The
                // first matching article wins and the rest keeps its original casing.
                if (!App.IgnoredArticles.IsNullOrEmpty())
                {
                    foreach (string article in App.IgnoredArticles)
                    {
                        if (Title.ToLower().StartsWith(article.Trim().ToLower() + " "))
                        {
                            return Title.Substring(article.Trim().Length + 1);
                        }
                    }
                }
                return Title;
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string StatusImage
        {
            get
            {
                // A logged-in user's game with no BGG collection ID gets the no-status icon, in a
                // dark variant under the dark theme; otherwise ownership picks the icon.
                if (Data.BGG.IsLoggedIn && CollectionID == 0)
                {
                    if (Application.Current.RequestedTheme.Equals(OSAppTheme.Dark))
                        return "nostatus_dark.png";
                    return "nostatus.png";
                }
                else if (IsOwned)
                {
                    return "owned.png";
                }
                return "unowned.png";
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string SyncImage
        {
            get
            {
                // No icon when not logged in or while syncing; the green icon needs both
                // IsCollectionSynced and a positive BGGID, and every other case gets the red one.
                if (!Data.BGG.IsLoggedIn || IsSyncing)
                {
                    return "";
                }
                else if (IsCollectionSynced && BGGID > 0)
                {
                    return "syncGreen";
                }
                return "syncRed.png";
            }
        }

        [SQLite.Ignore]
        public List<Tag> Tags { get; set; }
        public bool ShouldSerializeTags()
        {
            return !Tags.IsNullOrEmpty();
        }
        [SQLite.Ignore, JsonIgnore]
        public bool HasTags
        {
            get
            {
                return !Tags.IsNullOrEmpty();
            }
        }
        string thumbnail;
        public string Thumbnail
        {
            get { return thumbnail; }
            set
            {
                if (thumbnail != value)
                {
                    thumbnail = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// ExpansionTitle, SortTitle and ToString all read this value.
        /// </summary>
        string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }

        [SQLite.Ignore, JsonIgnore]
        public string TotalDurationString
        {
            get
            {
                // Multiplies the average by all counted plays, including expansion plays; for
                // example 2700 seconds times 40 plays is 108000 seconds, shown as "1 d 6 h 0 m".
                int duration = AverageDuration * (PlayCount + ExpansionPlayCount);
                if (duration > 0)
                {
                    TimeSpan time = TimeSpan.FromSeconds(duration);
                    if (time.Days > 0)
                        return string.Format("{0:%d} d {0:%h} h {0:%m} m", time);
                    else if (time.Hours > 0)
                        return string.Format("{0:%h} h {0:%m} m", time);
                    else
                        return string.Format("{0:%m} m", time);
                }
                return "";
            }
        }

        public bool WantinTrade { get; set; }
        public bool WantToBuy { get; set; }
        public bool WantToPlay { get; set; }
        public bool WishList { get; set; }
        /// <summary>
        /// Copied by CopyFrom; not read anywhere else in this class.
        /// </summary>
        public int WishListPriority { get; set; }
        [JsonIgnore]
        public int WinCount { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HideWinCount { get; set; }

        [SQLite.Ignore, JsonIgnore]
        public bool HideAvgScore { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HideHighScore { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public bool HideDuration { get; set; }
        /// <summary>
        /// Not computed in this class; WinPctString shows it with a percent sign, for example 65 as
        /// "65%".
        /// </summary>
        [SQLite.Ignore, JsonIgnore]
        public int WinPct { get; set; }
        [SQLite.Ignore, JsonIgnore]
        public string WinPctString
        {
            get => string.Format("{0}%", WinPct);
        }
        [SQLite.Ignore, JsonIgnore]
        public bool HideWinPct { get; set; }
        int year;
        public int Year
        {
            get { return year; }
            set
            {
                if (year != value)
                {
                    year = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Starts every list assigned so callers can enumerate without null checks, and seeds one
        /// blank ScoreSheet so ScoreSheets[0] always exists; Save later swaps that blank sheet for
        /// the stored ones when the game already has an ID.
        /// </summary>
        public Game() : base()
        {
            Expansions = new List<Game>();
            ScoreSheets = new List<ScoreSheet>();
            ScoreSheets.Add(new ScoreSheet());
            Roles = new List<Role>();
            Tags = new List<Tag>();
            GameTags = new List<Tag>();
        }
        /// <summary>
        /// Sets Title through its setter, so a newly named game starts marked dirty.
        /// </summary>
        public Game(string title) : this()
        {
            Title = title;
        }

        /// <summary>
        /// Copies through the property setters, so changed values mark this game dirty and notify;
        /// ExpansionPlayCount, PlayerCount and LocationCount are plain auto-properties and get
        /// explicit notifications. ID, GroupID, Notes, PlayingTime, LastPlayDate and the related
        /// lists are not copied. A null source leaves the game unchanged.
        /// </summary>
        public void CopyFrom(Game game)
        {
            if (game == null)
                return;
            BGGID = game.BGGID;
            CollectionID = game.CollectionID;
            Title = game.Title;
            Image = game.Image;
            Thumbnail = game.Thumbnail;
            MaxPlayers = game.MaxPlayers;
            MinPlayers = game.MinPlayers;
            Year = game.Year;
            IsOwned = game.IsOwned;
            WantinTrade = game.WantinTrade;
            WantToBuy = game.WantToBuy;
            WantToPlay = game.WantToPlay;
            WishList = game.WishList;
            WishListPriority = game.WishListPriority;
            ForTrade = game.ForTrade;
            Preordered = game.Preordered;
            PrevOwned = game.PrevOwned;
            PlayCount = game.PlayCount;
            ExpansionPlayCount = game.ExpansionPlayCount;
            // ExpansionPlayCount has no notifying setter, so bindings are told here.
            this.OnPropertyChanged(nameof(ExpansionPlayCount));
            AverageDuration = game.AverageDuration;
            PlayerCount = game.PlayerCount;
            OnPropertyChanged("PlayerCount");
            LocationCount = game.LocationCount;
            OnPropertyChanged("LocationCount");
            StartPlayerWins = game.StartPlayerWins;
            GameType = game.GameType;
        }
        /// <summary>
        /// Removes dependent rows first and the game row last: expansion plays, roles, tags, tag
        /// links, score sheets and group links.
        /// </summary>
        public void Delete()
        {
            // Expansion-play rows that reference this game are removed before anything else.
            List<ExpansionPlay> expPlays = App.Database.GetExpansionPlays(this);
            foreach (ExpansionPlay expPlay in expPlays)
            {
                App.Database.DeleteItem(expPlay);
            }
            // If the sheets were never loaded, they are fetched now so stored sheets are still
            // deleted further down; the deletion itself waits until after the tag links.
            if (ScoreSheets.IsNullOrEmpty())
            {
                ScoreSheets = App.Database.GetScoreSheets(new List<int> { ID });
            }
            // Roles and tags follow the same pattern: fetch from the database when the in-memory
            // list is empty, then delete each one.
            if (Roles.IsNullOrEmpty())
            {
                Roles = App.Database.GetRoles(ID);
            }
            if (!Roles.IsNullOrEmpty())
            {
                foreach (Role role in Roles)
                {
                    role.Delete();
                }
            }
            if (Tags.IsNullOrEmpty())
            {
                Tags = App.Database.GetTags(ID);
            }
            if (!Tags.IsNullOrEmpty())
            {
                foreach (Tag tag in Tags)
                {
                    tag.Delete();
                }
            }
            // Link rows are always read fresh, because GameTags holds Tag objects rather than the
            // GameTag rows that must be removed.
            List<GameTag> gameTags = App.Database.GetGameTags(ID);
            foreach (GameTag gameTag in gameTags)
            {
                gameTag.Delete();
            }
            if (!ScoreSheets.IsNullOrEmpty())
            {
                foreach (ScoreSheet scoreSheet in ScoreSheets)
                {
                    scoreSheet.Delete();
                }
            }
            // A game that owns its group (GroupID equals its ID) removes every member of the group,
            // which covers links from other games too.
            if (GroupID > 0 && GroupID == ID)
            {
                List<ObjectGroup> groups = App.Database.GetGroup(GroupID);
                foreach (ObjectGroup group in groups)
                {
                    App.Database.DeleteItem(group);
                }
            }
            // Removes any group membership this game holds, such as being an expansion in another
            // game's group.
            List<ObjectGroup> linkedGroups = App.Database.GetGroupsByGame(ID);
            foreach (ObjectGroup lGroup in linkedGroups)
            {
                App.Database.DeleteItem(lGroup);
            }
            // The game row goes last, after everything that points at its ID.
            App.Database.DeleteItem(this);
        }

        /// <summary>
        /// Fills the related lists from the database and then marks the game clean; any exception
        /// is logged and not rethrown.
        /// </summary>
        public void LoadData()
        {
            try
            {
                // A game without an ID keeps the lists it was built with, apart from the
                // normalising done by SetScoreSheets.
                if (ID > 0)
                {
                    Expansions = App.Database.GetExpansions(ID);
                    OnPropertyChanged("ExpansionsString");
                    OnPropertyChanged("ExpansionsEditString");
                    ScoreSheets = App.Database.GetScoreSheets(new List<int> { ID });
                }
                SetScoreSheets();
                // Roles and tags are fetched even when ID is 0.
                Roles = App.Database.GetRoles(ID);
                Tags = App.Database.GetTags(ID);
                List<GameTag> gameTags = App.Database.GetGameTags(ID);
                // GameTags and GameTagIDs are rebuilt only when link rows exist; with no links,
                // whatever they held before is kept. Links whose Tag is still null after loading
                // are skipped.
                if (!gameTags.IsNullOrEmpty())
                {
                    GameTags = new List<Tag>();
                    GameTagIDs = new List<int>();
                    foreach (GameTag gameTag in gameTags)
                    {
                        gameTag.LoadData();
                        if (gameTag.Tag != null)
                        {
                            GameTags.Add(gameTag.Tag);
                            GameTagIDs.Add(gameTag.Tag.ID);
                        }
                    }
                }
                // Loading counts as the saved state, so the game is marked clean afterwards.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and IsDirty keeps whatever value it had.
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Runs LoadData on the thread pool, so the change notifications it raises happen on that
        /// background thread.
        /// </summary>
        public async Task LoadDataAsync()
        {
            await Task.Run(() =>
            {
                LoadData();
            });
        }

        /// <summary>
        /// Guarantees a non-null first sheet: creates the list or a first sheet if missing,
        /// otherwise loads the first sheet's own data. Only ScoreSheets[0] is touched.
        /// </summary>
        public void SetScoreSheets()
        {
            if (ScoreSheets.IsNullOrEmpty())
            {
                if (ScoreSheets == null)
                {
                    ScoreSheets = new List<ScoreSheet>();
                }
                ScoreSheets.Add(new ScoreSheet());
            }
            else
            {
                if (ScoreSheets[0] == null)
                {
                    ScoreSheets[0] = new ScoreSheet();
                }
                else
                {
                    ScoreSheets[0].LoadData();
                }
            }
            // Records the co-op setting as loaded, so later code can compare it with the current
            // IsCoop.
            ScoreSheets[0].InitialIsCoop = ScoreSheets[0].IsCoop;
        }

        /// <summary>
        /// Writes the game and its related rows; baseGame, when given, is the game this one is
        /// saved as an expansion of. Exceptions are logged and not rethrown.
        /// </summary>
        public void Save(Game baseGame, bool checkForRemovedExpansions = true)
        {
            try
            {
                // For a stored game whose only sheet is the unsaved placeholder from the
                // constructor, the stored sheets are loaded instead, so the save loop writes those
                // and not the blank one.
                if (ID > 0 && ScoreSheets.Count == 1 && ScoreSheets[0].ID == 0)
                {
                    ScoreSheets = App.Database.GetScoreSheets(new List<int> { ID });
                }
                // The game row is written first because every later step keys rows by ID.
                App.Database.SaveItem(this);
                if (ScoreSheets != null)
                {
                    foreach (ScoreSheet sheet in ScoreSheets)
                    {
                        sheet.Save(ID);
                    }
                }
                // A game that gains expansions without a group becomes the owner of a new group:
                // GroupID takes its own ID, the row is saved again to keep it, and a member row
                // for the game itself is added.
                if (!Expansions.IsNullOrEmpty() && GroupID == 0)
                {
                    GroupID = ID;
                    App.Database.SaveItem(this);
                    App.Database.SaveItem(new ObjectGroup(GroupID, ID, ObjectGroup.enGroupType.BoardGame, Title));
                }
                if (!Expansions.IsNullOrEmpty())
                {
                    List<Game> originalExp = new List<Game>();
                    // Remove expansions
                    if (ID > 0 & checkForRemovedExpansions)
                    {
                        originalExp = App.Database.GetExpansions(ID);
                        foreach (Game exp in originalExp)
                        {
                            // A stored expansion that is no longer listed loses its group link,
                            // and its GroupID is set to zero both in memory and in the database.
                            if (exp.ID != ID && !Expansions.Any(g => g.ID == exp.ID))
                            {
                                ObjectGroup group = App.Database.GetObjectGroup(GroupID, exp.ID, ObjectGroup.enGroupType.BoardGame);
                                if (group != null)
                                {
                                    App.Database.DeleteItem(group);
                                    exp.GroupID = 0;
                                    if (exp.ID != ID)
                                        App.Database.UpdateGroupID(exp.ID, 0);
                                }
                            }
                        }
                    }
                    // Only expansions not already found in the stored list are handled; when the
                    // removal pass was skipped, that is every listed expansion.
                    foreach (Game exp in Expansions)
                    {
                        if (!originalExp.Any(g => g.ID == exp.ID))
                        {
                            // A new expansion is saved recursively with this game as baseGame, and
                            // the baseGame branch of that call adds its group link.
                            if (exp.ID == 0) // New Expansion
                            {
                                exp.Save(this);
                            }
                            else
                            {
                                // An existing expansion is linked only when no link row exists
                                // yet, and its row is saved again with the new GroupID.
                                ObjectGroup group = App.Database.GetObjectGroup(GroupID, exp.ID, ObjectGroup.enGroupType.BoardGame);
                                if (group == null)
                                {
                                    App.Database.SaveItem(new ObjectGroup(GroupID, exp.ID, ObjectGroup.enGroupType.BoardGame, Title));
                                    exp.GroupID = GroupID;
                                    App.Database.SaveItem(exp);
                                }
                            }
                        }
                    }
                }
                // Collects new or changed role, tag and tag-link rows so they are written in one
                // SaveItems call.
                List<Base> updateChange = new List<Base>();
                if (Roles != null)
                {
                    foreach (Role role in Roles)
                    {
                        // Roles and tags with GameID 0 have not been attached to a game yet, so
                        // they are given this game's ID.
                        if (role.GameID == 0)
                        {
                            role.GameID = ID;
                            updateChange.Add(role);
                        }
                    }
                }
                if (Tags != null)
                {
                    foreach (Tag tag in Tags)
                    {
                        if (tag.GameID == 0)
                        {
                            tag.GameID = ID;
                            updateChange.Add(tag);
                        }
                    }
                }
                if (GameTags == null)
                {
                    GameTags = new List<Tag>();
                }
                // Makes the stored tag links match GameTags; for example stored links to tags 1
                // and 2 with GameTags holding 2 and 3 delete the link to 1, add one to 3 and leave
                // 2.
                List<GameTag> gameTags = App.Database.GetGameTags(ID);
                if (!gameTags.IsNullOrEmpty())
                {
                    foreach (GameTag gameTag in gameTags)
                    {
                        if (!GameTags.Any(t => t.ID == gameTag.TagID))
                        {
                            gameTag.Delete();
                        }
                    }
                }
                foreach (Tag tag in GameTags)
                {
                    if (gameTags.IsNullOrEmpty() ||
                        !gameTags.Any(t => t.TagID == tag.ID))
                    {
                        GameTag gameTag = new GameTag
                        {
                            GameID = ID,
                            TagID = tag.ID
                        };
                        updateChange.Add(gameTag);
                    }
                }
                App.Database.SaveItems(updateChange, false);
                // The game counts as clean from here, before the baseGame linking below.
                IsDirty = false;
                // Links this game into baseGame's group. If the base has a group, a member row is
                // added and its GroupID copied; if the base is stored but has none, the base
                // becomes owner of a new group and both member rows are written.
                if (baseGame != null)
                {
                    if (baseGame.GroupID > 0)
                    {
                        App.Database.SaveItem(new ObjectGroup(baseGame.GroupID, ID, ObjectGroup.enGroupType.BoardGame, baseGame.Title));
                        GroupID = baseGame.GroupID;
                    }
                    else if (baseGame.ID > 0)
                    {
                        App.Database.SaveItem(new ObjectGroup(baseGame.ID, baseGame.ID, ObjectGroup.enGroupType.BoardGame, baseGame.Title));
                        // The base game's new GroupID is set in memory only; its own row is not
                        // saved here.
                        baseGame.GroupID = baseGame.ID;
                        App.Database.SaveItem(new ObjectGroup(baseGame.ID, ID, ObjectGroup.enGroupType.BoardGame, baseGame.Title));
                        GroupID = baseGame.GroupID;
                    }
                    // Saved again so the GroupID picked up from the base game is stored.
                    App.Database.SaveItem(this);
                    if (baseGame.Expansions == null)
                    {
                        baseGame.Expansions = new List<Game>();
                    }
                    // Added to the base game's in-memory list only if no entry with the same ID is
                    // there, and its expansion text bindings are refreshed.
                    if (!baseGame.Expansions.Any(g => g.ID == ID))
                    {
                        baseGame.Expansions.Add(this);
                    }
                    baseGame.OnPropertyChanged("ExpansionsString");
                    baseGame.OnPropertyChanged("ExpansionsEditString");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and isBusy is cleared as well.
                Log.WriteError(ex, true);
                isBusy = false;
            }
        }

        /// <summary>
        /// Runs Save inside one database transaction on the thread pool. A call made while another
        /// is in flight returns at once and is not queued; the finally block clears the guard even
        /// when the task fails.
        /// </summary>
        public async Task SaveInTransaction(Game baseGame = null)
        {
            if (isBusy)
                return;
            isBusy = true;
            try
            {
                await Task.Run(() =>
                {
                    DatabaseBase.Database.RunInTransaction(() =>
                    {
                        Save(baseGame);
                    });
                });
            }
            finally
            {
                isBusy = false;
            }
        }
        public override string ToString()
        {
            // Returns Title, which can be null for an unnamed game.
            return Title;
        }

        bool selected;
        [JsonIgnore, SQLite.Ignore]
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (value != selected)
                {
                    selected = value;
                    OnPropertyChanged();
                    // ImgSource depends on Selected, so its binding is refreshed too.
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        [JsonIgnore, SQLite.Ignore]
        public string ImgSource
        {
            get
            {
                if (Selected)
                    return "Icon_m.png";
                return "silhouette.png";
            }
        }

        /// <summary>
        /// Option list for the date-range picker, filled by GetDateRange.
        /// </summary>
        List<string> dateList;
        [SQLite.Ignore, JsonIgnore]
        public List<string> DateList
        {
            get { return dateList; }
            set
            {
                if (dateList != value)
                {
                    dateList = value;
                    OnPropertyChanged("DateList");
                }
            }
        }

        string selectedDateOption;
        [SQLite.Ignore, JsonIgnore]
        public string SelectedDateOption
        {
            get { return selectedDateOption; }
            set
            {
                // Null is ignored, so clearing the picker keeps the last option.
                if (selectedDateOption != value && value != null)
                {
                    selectedDateOption = value;
                    OnPropertyChanged("SelectedDateOption");
                    // "Year" and "Month" reset SelectedDate to the first day of the current year
                    // or month; every other option leaves SelectedDate as it was.
                    if (selectedDateOption == "Year")
                    {
                        SelectedDate = new DateTime(DateTime.Now.Year, 1, 1);
                    }
                    else if (selectedDateOption == "Month")
                    {
                        SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    }
                    // For "Custom" the DateDisplay refresh comes from the SelectedDateTo setter
                    // instead.
                    if (selectedDateOption != "Custom")
                    {
                        OnPropertyChanged("DateDisplay");
                    }
                    OnPropertyChanged("ShowDateButtons");
                    OnPropertyChanged("ShowDateLabel");
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public DateTime SelectedDate { get; set; }
        DateTime selectedDateTo;
        [SQLite.Ignore, JsonIgnore]
        public DateTime SelectedDateTo
        {
            get { return selectedDateTo; }
            set
            {
                selectedDateTo = value;
                OnPropertyChanged("DateDisplay");
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public string DateDisplay
        {
            // Year shows just the year, Month shows abbreviated month and year, Custom shows both
            // ends as day, month and two-digit year; other options show nothing.
            get
            {
                if (SelectedDateOption == "Year")
                {
                    return DateFrom.Year.ToString();
                }
                else if (SelectedDateOption == "Month")
                {
                    return DateFrom.ToString("MMM yyyy");
                }
                else if (SelectedDateOption == "Custom")
                {
                    return DateFrom.ToString("dd MMM yy") + " - " + DateTo.ToString("dd MMM yy");
                }
                return "";
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public bool ShowDateLabel
        {
            get => SelectedDateOption == "Year" || SelectedDateOption == "Month" || SelectedDateOption == "Custom";
        }
        [SQLite.Ignore, JsonIgnore]
        public bool ShowDateButtons
        {
            // Only the Year and Month options get step buttons; Custom gets the label without
            // them.
            get => SelectedDateOption == "Year" || SelectedDateOption == "Month";
        }

        [SQLite.Ignore, JsonIgnore]
        public DateTime DateFrom
        {
            // Start of the range for each option; rolling options count back from now, and "Last
            // month" goes back one month and then to the first of that month.
            get
            {
                switch (SelectedDateOption)
                {
                    case "All":
                        return new DateTime(EarliestDate.Year, EarliestDate.Month, 1);
                    case "Last 6 months":
                        return DateTime.Now.AddMonths(-6);
                    case "Last 30 days":
                        return DateTime.Now.AddDays(-30);
                    case "Last 2 weeks":
                        return DateTime.Now.AddDays(-14);
                    case "Last month":
                        DateTime lastMonth = DateTime.Now.AddMonths(-1);
                        return new DateTime(lastMonth.Year, lastMonth.Month, 1);
                    case "This month":
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    case "Year":
                    case "Month":
                    case "Custom":
                        return SelectedDate;
                    default:
                        // Any other whole-number option is taken as a year and starts on 1
                        // January; anything else falls back to EarliestDate.
                        if (int.TryParse(SelectedDateOption, out int year))
                        {
                            return new DateTime(year, 1, 1);
                        }
                        return EarliestDate;
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public DateTime DateTo
        {
            // End of the range: rolling options end one day past now so today's plays fall inside,
            // "This month" ends on its last day at midnight, and "Last month" ends on the first of
            // the current month.
            get
            {
                DateTime dateFrom;
                switch (SelectedDateOption)
                {
                    case "All":
                    case "Last 6 months":
                    case "Last 30 days":
                    case "Last 2 weeks":
                        return DateTime.Now.AddDays(1);
                    case "This month":
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                    case "Last month":
                        dateFrom = DateTime.Now.AddMonths(-1);
                        return (new DateTime(dateFrom.Year, dateFrom.Month, 1)).AddMonths(1);
                    case "Year":
                        // For the current year the range ends one day past now; a past year Y ends
                        // on 1 January of Y+1.
                        if (SelectedDate.Year == DateTime.Now.Year)
                        {
                            return DateTime.Now.AddDays(1);
                        }
                        return new DateTime(SelectedDate.Year + 1, 1, 1);
                    case "Month":
                        return SelectedDate.AddMonths(1);
                    case "Custom":
                        return SelectedDateTo;
                    default:
                        // A whole-number option works like "Year" for that year number.
                        if (int.TryParse(SelectedDateOption, out int year))
                        {
                            if (year == DateTime.Now.Year)
                            {
                                return DateTime.Now.AddDays(1);
                            }
                            return new DateTime(year + 1, 1, 1);
                        }
                        return DateTime.Now.AddDays(1);
                }
            }
        }
        [SQLite.Ignore, JsonIgnore]
        public Summary.enStepSize ChartStepSize
        {
            // Picks the chart bucket size from the span: over 366 days yearly, over 180 monthly,
            // over 90 weekly, otherwise daily. For example, "All" with a first play about 200 days
            // back spans over 180 days and gives month.
            get
            {
                switch (SelectedDateOption)
                {
                    case "All":
                        if ((DateTo - DateFrom).TotalDays > 366)
                        {
                            return Summary.enStepSize.year;
                        }
                        else
                        {
                            if ((DateTo - DateFrom).TotalDays > 180)
                            {
                                return Summary.enStepSize.month;
                            }
                            else if ((DateTo - DateFrom).TotalDays > 90)
                            {
                                return Summary.enStepSize.week;
                            }
                            return Summary.enStepSize.day;
                        }
                    // The fixed rolling windows skip the span test: six months uses weeks, the
                    // shorter ones use days.
                    case "Last 6 months":
                        return Summary.enStepSize.week;
                    case "Last 30 days":
                    case "Last 2 weeks":
                    case "This month":
                    case "Last month":
                        return Summary.enStepSize.day;
                    default:
                        if ((DateTo - DateFrom).TotalDays > 366)
                        {
                            return Summary.enStepSize.year;
                        }
                        else
                        {
                            if ((DateTo - DateFrom).TotalDays > 180)
                            {
                                return Summary.enStepSize.month;
                            }
                            else if ((DateTo - DateFrom).TotalDays > 90)
                            {
                                return Summary.enStepSize.week;
                            }
                            return Summary.enStepSize.day;
                        }
                }
            }
        }
        /// <summary>
        /// AverageScore and HighScore are stored in SQLite but not serialized; nothing in this
        /// class computes them.
        /// </summary>
        [JsonIgnore]
        public double AverageScore { get; set; }
        [JsonIgnore]
        public double HighScore { get; set; }

        string mostWins;
        [SQLite.Ignore, JsonIgnore]
        public string MostWins
        {
            get => mostWins;
            set
            {
                if (mostWins != value)
                {
                    mostWins = value;
                    OnPropertyChanged();
                }
            }
        }

        string highestWinPct;
        [SQLite.Ignore, JsonIgnore]
        public string HighestWinPct
        {
            get => highestWinPct;
            set
            {
                if (highestWinPct != value)
                {
                    highestWinPct = value;
                    OnPropertyChanged();
                }
            }
        }

        string largestMargin;
        [SQLite.Ignore, JsonIgnore]
        public string LargestMargin
        {
            get => largestMargin; set
            {
                if (largestMargin != value)
                {
                    largestMargin = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Sets EarliestDate from the game's plays and fills DateList on the thread pool;
        /// exceptions are logged and not rethrown.
        /// </summary>
        public async Task GetDateRange()
        {
            await Task.Run(() =>
            {
                try
                {
                    List<Play> dates = App.Database.GetPlayDates(this);
                    if (dates.Count > 0)
                    {
                        // EarliestDate takes the first play returned; with no plays it keeps its
                        // earlier value.
                        EarliestDate = dates[0].DateTime;
                    }
                    List<string> newDateList = new List<string>();
                    newDateList.Add("All");
                    newDateList.Add("Year");
                    newDateList.Add("Month");
                    newDateList.Add("Last 6 months");
                    newDateList.Add("Last 30 days");
                    newDateList.Add("Last 2 weeks");
                    newDateList.Add("Custom");
                    // The list is replaced only when the two lists differ in membership in either
                    // direction; when they match, the existing instance stays and no DateList
                    // notification fires. Order is not compared.
                    if (DateList == null)
                    {
                        DateList = newDateList;
                    }
                    else
                    {
                        foreach (string item in newDateList)
                        {
                            if (!DateList.Contains(item))
                            {
                                DateList = newDateList;
                                break;
                            }
                        }
                        foreach (string item in DateList)
                        {
                            if (!newDateList.Contains(item))
                            {
                                DateList = newDateList;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex, true);
                }
            });
        }

        /// <summary>
        /// Rebuilds every statistic for the current filters and date range on the thread pool. A
        /// cancellation request returns quietly, leaving whatever was already replaced; exceptions
        /// are logged and not rethrown.
        /// </summary>
        public async Task LoadStats(
            List<ScoreSheet> scoreSheets,
            List<int> filterTags,
            List<int> filterExpansions,
            List<int> filterPlayerCounts,
            CancellationToken cancelToken)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (cancelToken.IsCancellationRequested) return;

                    // Lets plays find their score sheet by ID; stays null when no sheets were
                    // passed in.
                    Dictionary<int, ScoreSheet> sheets = scoreSheets?.ToDictionary(ss => ss.ID);

                    // Fetches this game's plays matching the tag, expansion and player-count
                    // filters within DateFrom and DateTo.
                    Plays = App.Database.GetPlaysByGame(
                        ID,
                        filterTags,
                        filterExpansions,
                        filterPlayerCounts,
                        null,
                        false, true,
                        DateFrom,
                        DateTo);
                    if (cancelToken.IsCancellationRequested) return;

                    Dictionary<int, Player> allPlayers = App.Database.GetPlayers().ToDictionary(p => p.ID);
                    if (cancelToken.IsCancellationRequested) return;

                    // Groups every player score for this game by PlayID; looking up a play with no
                    // scores gives an empty sequence.
                    var allPlayerScores = App.Database.GetPlayerScores(this).ToLookup(p => p.PlayID);
                    if (cancelToken.IsCancellationRequested) return;

                    var tags = App.Database.GetTags(this.ID);
                    if (cancelToken.IsCancellationRequested) return;

                    // Play-tag links are only fetched when the game has tags, since otherwise no
                    // tag could match.
                    List<PlayTag> playTags = null;
                    if (!tags.IsNullOrEmpty())
                        playTags = App.Database.GetPlayTags();
                    if (cancelToken.IsCancellationRequested) return;

                    PlayerCountPieChartData = new StatDictionary();
                    PlayerCountPieChartData.MaxSliceCount = int.MaxValue;
                    DaysOfWeekChartData = new StatDictionary();
                    LocationPieChartData = new StatDictionary();
                    PlayersData = new PlayedWithStatDictionary();

                    // Builds one zero-count bucket per chart step from DateFrom up to DateTo; day
                    // steps use each date, week steps every seventh date from DateFrom, and month
                    // or year steps the first of each month.
                    Dictionary<DateTime, int> steps = new Dictionary<DateTime, int>();
                    DateTime stepStart = this.DateFrom;
                    while (stepStart < this.DateTo)
                    {
                        if (cancelToken.IsCancellationRequested) return;

                        if (this.ChartStepSize == Summary.enStepSize.day)
                        {
                            DateTime step = new DateTime(stepStart.Year, stepStart.Month, stepStart.Day);
                            steps.Add(step, 0);
                            stepStart = stepStart.AddDays(1);
                        }
                        else if (this.ChartStepSize == Summary.enStepSize.week)
                        {
                            DateTime step = new DateTime(stepStart.Year, stepStart.Month, stepStart.Day);
                            steps.Add(step, 0);
                            stepStart = stepStart.AddDays(7);
                        }
                        else if (this.ChartStepSize == Summary.enStepSize.year || this.ChartStepSize == Summary.enStepSize.month)
                        {
                            DateTime step = new DateTime(stepStart.Year, stepStart.Month, 1);
                            steps.Add(step, 0);
                            stepStart = stepStart.AddMonths(1);
                        }
                    }
                    DaysOfWeekChartData = new StatDictionary();
                    DaysBetweenPlays = new DaysBetweenStatDictionary();

                    int chartPlays = 0;
                    int startPlayerWins = 0;

                    if (this.PlayerFilter != null)
                    {
                        // Refreshes the filter's sorted ID string, which the Exact match compares
                        // with each play's own.
                        this.PlayerFilter.SetSortedPlayerIDs();
                    }
                    this.PlayIDs = new List<int>();
                    this.FullPlayIDs = new List<int>();
                    int playCount = 0;
                    this.ExpansionPlayCount = 0;
                    int durationSum = 0;
                    HashSet<int> locationIDs = new HashSet<int>();
                    HashSet<int> playerIDs = new HashSet<int>();
                    DateTime? lastPlayDate = null;
                    StatDictionary winStats = new StatDictionary();
                    StatDictionary marginStats = new StatDictionary();
                    foreach (Play play in Plays)
                    {
                        if (cancelToken.IsCancellationRequested) return;

                        // Attaches the play's scores from the lookup when none are loaded, giving
                        // an empty list when the play has none.
                        if (play.PlayerScores == null)
                        {
                            play.PlayerScores = allPlayerScores[play.ID].ToList();
                        }

                        // Inside the switch, break keeps the play and continue skips to the next
                        // one.
                        if (!play.PlayerScores.IsNullOrEmpty() && PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                        {
                            switch (PlayerFilter.Type)
                            {
                                // Exact keeps a play only when its sorted player IDs equal the
                                // filter's, meaning exactly the selected players took part.
                                case PlayerFilter.enType.Exact:
                                    if (string.Equals(play.SortedPlayerIDs, PlayerFilter.SortedPlayerIDs))
                                    {
                                        break;
                                    }
                                    continue;
                                // All keeps a play only when every selected player has a score in
                                // it.
                                case PlayerFilter.enType.All:
                                    bool allHasScores = true;
                                    foreach (Player p in PlayerFilter.SelectedPlayers)
                                    {
                                        if (!play.PlayerScores.Any(ps => ps.PlayerID == p.ID))
                                        {
                                            allHasScores = false;
                                            break;
                                        }
                                    }
                                    if (allHasScores)
                                    {
                                        break;
                                    }
                                    continue;
                                // Any keeps a play when at least one selected player has a score
                                // in it.
                                case PlayerFilter.enType.Any:
                                    if (play.PlayerScores.Any(ps => PlayerFilter.SelectedPlayers.Any(p => p.ID == ps.PlayerID)))
                                    {
                                        break;
                                    }
                                    continue;
                                // Only keeps a play when no score belongs to a player outside the
                                // selection.
                                case PlayerFilter.enType.Only:
                                    if (!play.PlayerScores.Any(ps => !PlayerFilter.SelectedPlayers.Any(p => p.ID == ps.PlayerID)))
                                    {
                                        break;
                                    }
                                    continue;
                            }
                        }
                        else if (play.PlayerScores.IsNullOrEmpty() && this.PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                        {
                            continue;
                        }
                        // Every play that passed the filter is recorded here, even one marked to
                        // be left out of the statistics.
                        FullPlayIDs.Add(play.ID);

                        // Plays marked IgnoreWinStats are left out of everything below, including
                        // play counts, durations and charts.
                        if (!play.IgnoreWinStats)
                        {
                            // Whole days since the previous counted play, in the order the plays
                            // were returned; the first play counts as 0, and plays 3.5 days apart
                            // count as "3".
                            int daysBetweenPlays = 0;
                            if (lastPlayDate != null)
                            {
                                var timeSpan = play.DateTime - (DateTime)lastPlayDate;
                                daysBetweenPlays = (int)timeSpan.TotalDays;
                            }
                            lastPlayDate = play.DateTime;
                            this.DaysBetweenPlays.Add(daysBetweenPlays.ToString(), 1);

                            // Attaches the game's tags to a play that has none loaded, using the
                            // play-tag links for that play.
                            if (play.Tags.IsNullOrEmpty() && !playTags.IsNullOrEmpty())
                            {
                                play.Tags = new List<Tag>();
                                foreach (PlayTag pt in playTags.Where(p => p.PlayID == play.ID).ToList())
                                {
                                    Tag t = tags.FirstOrDefault(tag => tag.ID == pt.TagID);
                                    if (t != null)
                                    {
                                        play.Tags.Add(t);
                                    }
                                }
                            }

                            // Day-of-week label is the first three letters of the English day
                            // name, for example "Mon".
                            string label = play.DateTime.DayOfWeek.ToString().Substring(0, 3) ?? "";
                            DaysOfWeekChartData.Add(label, 1);

                            if (play.PlayerCount > 0)
                            {
                                // Plays with a known player count go into the pie chart as, for
                                // example, "4p".
                                label = $"{play.PlayerCount}p";
                                PlayerCountPieChartData.Add(label, 1);
                            }

                            // With daily buckets, a play counts toward its own date; plays whose
                            // date has no bucket are not charted.
                            if (this.ChartStepSize == Summary.enStepSize.day)
                            {
                                DateTime date = new DateTime(play.DateTime.Year, play.DateTime.Month, play.DateTime.Day);
                                if (steps.ContainsKey(date))
                                {
                                    steps[date]++;
                                }
                            }
                            else if (this.ChartStepSize == Summary.enStepSize.week)
                            {
                                // Walks the weekly keys and keeps the last one not after the
                                // play's date; with keys on day d and d+7, a play on d+9 counts in
                                // the d+7 bucket.
                                DateTime stepDate = new DateTime(play.DateTime.Year, play.DateTime.Month, play.DateTime.Day);
                                DateTime? start = null;
                                foreach (DateTime date in steps.Keys)
                                {
                                    if (date > stepDate)
                                    {
                                        break;
                                    }
                                    start = date;
                                }
                                if (start != null)
                                {
                                    steps[start.Value]++;
                                }
                            }
                            else if (this.ChartStepSize == Summary.enStepSize.year || this.ChartStepSize == Summary.enStepSize.month)
                            {
                                // Monthly and yearly buckets are both keyed by the first of the
                                // play's month.
                                DateTime date = new DateTime(play.DateTime.Year, play.DateTime.Month, 1);
                                if (steps.ContainsKey(date))
                                {
                                    steps[date]++;
                                }
                            }
                            if (!string.IsNullOrEmpty(play.LocationName))
                            {
                                LocationPieChartData.Add(play.LocationName, 1);
                            }
                            if (allPlayerScores.Contains(play.ID))
                            {
                                // Reloads the play's scores from the lookup before reading them.
                                play.PlayerScores = allPlayerScores[play.ID].ToList();
                                if (!play.PlayerScores.IsNullOrEmpty())
                                {
                                    bool setStartPlayer = false;
                                    bool setWin = false;
                                    foreach (PlayerScore playerScore in play.PlayerScores)
                                    {
                                        if (cancelToken.IsCancellationRequested) return;

                                        // Only scores with a positive PlayerID and no Player
                                        // attached yet are counted; each one has its Player
                                        // attached from the player dictionary.
                                        if (playerScore.Player == null && playerScore.PlayerID > 0)
                                        {
                                            // Distinct player IDs here become PlayerCount after
                                            // the loop.
                                            if (!playerIDs.Contains(playerScore.PlayerID))
                                            {
                                                playerIDs.Add(playerScore.PlayerID);
                                            }
                                            if (allPlayers.TryGetValue(playerScore.PlayerID, out Player player))
                                            {
                                                playerScore.Player = player;
                                                if (playerScore.Player != null)
                                                {
                                                    PlayersData.Add(playerScore.Player.Name, 1);

                                                    // Resolves the play's score sheet from the sheets
                                                    // passed in, when the play has a sheet ID but no
                                                    // sheet loaded.
                                                    if (play.ScoreSheet == null && play.ScoreSheetID > 0)
                                                    {
                                                        if (sheets != null && sheets.ContainsKey(play.ScoreSheetID))
                                                        {
                                                            play.ScoreSheet = sheets[play.ScoreSheetID];
                                                        }
                                                    }
                                                    // Competitive plays with a known sheet add one play
                                                    // for the player, with 1 counted as a win or 0
                                                    // otherwise; co-op plays are left out.
                                                    if (play.ScoreSheet != null && !play.ScoreSheet.IsCoop)
                                                    {
                                                        winStats.Add(playerScore.Player.Name, playerScore.Victory ? 1 : 0, 1);
                                                    }

                                                    // Get Margin of Victory
                                                    if (play.ScoreSheet != null
                                                        && playerScore.Victory
                                                        && play.ScoreSheet.HasPoints
                                                        && play.ScoreSheet.WinConditionEnum != ScoreSheet.enWinCondition.NoWinner)
                                                    {
                                                        decimal marginOfVictory = decimal.MaxValue;
                                                        // For a target-score sheet the margin starts at
                                                        // decimal.MinValue and only becomes real if the
                                                        // winner's total is known, so a missing total is
                                                        // thrown away below.
                                                        if (play.ScoreSheet.WinConditionEnum == ScoreSheet.enWinCondition.TargetScore)
                                                        {
                                                            // e.g.Player gets 20 points with target of 15.
                                                            marginOfVictory = decimal.MinValue;
                                                            if (playerScore.TotalScore != null)
                                                                marginOfVictory = Math.Max(marginOfVictory, (decimal)(playerScore.TotalScore - play.TargetScore));
                                                        }
                                                        else
                                                        {
                                                            // Otherwise the margin is the smallest gap to any
                                                            // opponent with a score; a winner on 42 against 38
                                                            // and 30 gets 4. Solo and co-op plays keep
                                                            // decimal.MaxValue and are thrown away.
                                                            if (play.PlayerScores.Count > 1
                                                                && !play.ScoreSheet.IsCoop)
                                                            {
                                                                foreach (PlayerScore opponent in play.PlayerScores)
                                                                {
                                                                    if (opponent != playerScore)
                                                                    {
                                                                        if (playerScore.TotalScore != null
                                                                            && opponent.TotalScore != null)
                                                                            marginOfVictory = Math.Min(marginOfVictory, Math.Abs((decimal)(playerScore.TotalScore - opponent.TotalScore)));
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Only real margins are kept, and each player keeps
                                                        // the largest margin seen across all counted plays.
                                                        if (marginOfVictory > decimal.MinValue && marginOfVictory < decimal.MaxValue)
                                                        {
                                                            if (marginStats.TryGetValue(playerScore.Player.Name, out GameStat stat))
                                                            {
                                                                if (marginOfVictory > stat.Value)
                                                                {
                                                                    marginStats[playerScore.Player.Name].Value = marginOfVictory;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                marginStats.Add(playerScore.Player.Name, marginOfVictory);
                                                            }
                                                        }
                                                    }
                                                    // A play counts toward the start-player stats at
                                                    // most once, and as a start-player win at most once,
                                                    // even when several scores are marked as start
                                                    // player; a sheet that does not track start players
                                                    // is left out.
                                                    if (playerScore.StartPlayer)
                                                    {
                                                        if (play.ScoreSheet == null || play.ScoreSheet.HasStartPlayer)
                                                        {
                                                            if (!setStartPlayer)
                                                            {
                                                                setStartPlayer = true;
                                                                chartPlays++;
                                                            }
                                                            if (!setWin && playerScore.Victory)
                                                            {
                                                                startPlayerWins++;
                                                                setWin = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            this.PlayIDs.Add(play.ID);
                            // Plays with no recorded duration add the game's PlayingTime instead.
                            if (play.Duration > 0)
                                durationSum += play.Duration;
                            else
                                durationSum += this.PlayingTime;

                            // Plays recorded against another game ID, as the expansion filter can
                            // return, count as expansion plays.
                            if (play.GameID == ID)
                                playCount++;
                            else
                                ExpansionPlayCount++;
                            if (play.LocationID > 0
                                && !locationIDs.Contains(play.LocationID))
                            {
                                locationIDs.Add(play.LocationID);
                            }
                        }
                    }
                    PlayCount = playCount;
                    // Integer average over base and expansion plays; for example a sum of 10000
                    // over 3 plays gives 3333, and no plays gives 0.
                    AverageDuration = ((PlayCount + ExpansionPlayCount) > 0 ? durationSum / (PlayCount + ExpansionPlayCount) : 0);
                    if (lastPlayDate != null)
                        this.LastPlayDateTime = (DateTime)lastPlayDate;
                    PlayerCount = playerIDs.Count;
                    LocationCount = locationIDs.Count;
                    // These counts are plain auto-properties, so bindings are told here.
                    OnPropertyChanged("PlayerCount");
                    OnPropertyChanged("LocationCount");
                    OnPropertyChanged("ExpansionPlayCount");
                    if (cancelToken.IsCancellationRequested) return;

                    // For example, 3 start-player wins in 8 plays gives "38% (3/8)". When there
                    // are no start-player wins the text is cleared.
                    if (startPlayerWins > 0 && chartPlays > 0)
                        this.StartPlayerWins = $"{Math.Round((double)startPlayerWins / chartPlays * 100)}% ({startPlayerWins}/{chartPlays})";
                    else
                        this.StartPlayerWins = null;

                    // Per-player percentage is wins over plays; a player with 12 wins in 20 plays
                    // shows as the name then "12/20 (60%)". Ties keep the player seen first.
                    if (winStats.Count > 0)
                    {
                        GameStat mostWins = null;
                        GameStat highestPercentageWins = null;
                        foreach (GameStat stat in winStats.Values)
                        {
                            stat.Percentage = (decimal)stat.Value / stat.Count * 100;
                            if (mostWins == null || (stat.Value > mostWins.Value))
                            {
                                mostWins = stat;
                            }
                            // The highest win percentage only considers players with at least 10
                            // counted competitive plays.
                            if (stat.Count >= 10 && (highestPercentageWins == null || (stat.Percentage > highestPercentageWins.Percentage)))
                            {
                                highestPercentageWins = stat;
                            }
                        }

                        if (mostWins != null)
                        {
                            MostWins = $"{mostWins.Label} {mostWins.Value}/{mostWins.Count} ({Math.Round((decimal)mostWins.Percentage, 0)}%)";
                        }
                        else
                        {
                            MostWins = null;
                        }
                        if (highestPercentageWins != null)
                        {
                            HighestWinPct = $"{highestPercentageWins.Label} {Math.Round((decimal)highestPercentageWins.Percentage, 0)}% ({highestPercentageWins.Value}/{highestPercentageWins.Count})";
                        }
                        else
                        {
                            HighestWinPct = null;
                        }
                    }
                    else
                    {
                        MostWins = null;
                        HighestWinPct = null;
                    }

                    // The overall largest margin is shown rounded to two decimal places, followed
                    // by the player's name in brackets.
                    if (marginStats.Count > 0)
                    {
                        GameStat largestMargin = null;
                        foreach (GameStat stat in marginStats.Values)
                        {
                            if (largestMargin == null || (stat.Value > largestMargin.Value))
                            {
                                largestMargin = stat;
                            }
                        }
                        if (largestMargin != null && largestMargin.Value != null)
                        {
                            LargestMargin = $"{Math.Round((decimal)largestMargin.Value, 2)} ({largestMargin.Label})";
                        }
                        else
                        {
                            LargestMargin = null;
                        }
                    }
                    else
                    {
                        LargestMargin = null;
                    }
                    if (cancelToken.IsCancellationRequested) return;

                    // The co-op query takes the same filters plus the counted play IDs; for
                    // example 7 wins in 10 co-op plays gives Win 7 and Lose 3.
                    var coopWinStats = App.Database.GetCoopStats(ID, filterTags, filterExpansions, filterPlayerCounts, this.PlayIDs);
                    CoopWinStats = new StatDictionary();
                    if (coopWinStats.Count > 0)
                    {
                        CoopWinStats.Add("Win", (decimal)coopWinStats.Value);
                        CoopWinStats.Add("Lose", (decimal)coopWinStats.Count - (decimal)coopWinStats.Value);
                    }
                    // Role scores are reset to empty here and not filled by this method.
                    RoleScores = new StatDictionary();
                    LastMonthPlaysData = new List<List<DataPoint>>();
                    int currentYear = 0;
                    int currentMonth = 0;
                    // Groups the buckets into chart series: with yearly steps a new series starts
                    // at each new year, otherwise at each new month, so daily and weekly buckets
                    // are grouped by month.
                    foreach (KeyValuePair<DateTime, int> item in steps)
                    {
                        if (cancelToken.IsCancellationRequested) return;

                        if (this.ChartStepSize == Summary.enStepSize.year)
                        {
                            if (item.Key.Year > currentYear)
                            {
                                currentYear = item.Key.Year;
                                LastMonthPlaysData.Add(new List<DataPoint>());
                            }
                        }
                        else
                        {
                            if (item.Key.Year > currentYear || item.Key.Month > currentMonth)
                            {
                                currentYear = item.Key.Year;
                                currentMonth = item.Key.Month;
                                LastMonthPlaysData.Add(new List<DataPoint>());
                            }
                        }
                        if (LastMonthPlaysData.Count > 0)
                        {
                            LastMonthPlaysData[LastMonthPlaysData.Count - 1].Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(item.Key), item.Value));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the background task, is logged here and not
                // rethrown.
                Log.WriteError(ex, true);
            }
        }
    }
}
