/*
 * Builds play statistics for every play, or for the plays of one Player or Location, over a date
 * window chosen by SelectedDateOption, and exposes them as bindable properties and OxyPlot chart
 * data. GetDateRange loads the play dates, sets the totals behind HasData and ShowNewUser, finds
 * EarliestDate and rebuilds DateList. LoadStats can repeat that load when forceUpdate is set. It
 * then narrows games by tag and plays by date, player count and PlayerFilter, and fills counters,
 * charts, a bucketed timeline, win summaries, the per-game list and an h-index. Both methods run
 * on the thread pool; LoadStats checks its cancellation token between stages and returns where it
 * stands, so after a cancel some properties may hold new values and others old ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OxyPlot;
using OxyPlot.Axes;

using System.Runtime.CompilerServices;

namespace PelveRa
{
    /// <summary>
    /// A view model whose scope is Object: null means every play, a Player limits win stats to that
    /// player, and a Location limits win stats to plays at that location. Most setters raise
    /// PropertyChanged only when the value changes, and LoadStats assigns through them, so a screen
    /// redraws only the figures that moved.
    /// </summary>
    public class Summary : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given, but every call in
        /// this class passes the property name explicitly.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        public List<List<DataPoint>> LastMonthPlaysData = null;
        /// <summary>
        /// Keyed by the first three letters of the English day name, e.g. "Mon", counting one per
        /// play.
        /// </summary>
        public StatDictionary DaysOfWeekChartData = null;
        public StatDictionary LocationPieChartData = null;
        /// <summary>
        /// Counts appearances of players other than the summary's own Player, keyed by player name.
        /// </summary>
        public PlayedWithStatDictionary PlayersData = null;
        /// <summary>
        /// Keyed by the play's PlayerCount with a "p" suffix, e.g. "4p"; plays with a count of 0
        /// are left out.
        /// </summary>
        public StatDictionary PlayerCountPieChartData = null;
        /// <summary>
        /// Histograms of whole-day gaps, keyed by the gap as a string: first between consecutive
        /// plays of any game, then between consecutive plays of the same game.
        /// </summary>
        public DaysBetweenStatDictionary DaysBetweenPlays = null;
        public DaysBetweenStatDictionary DaysBetweenPlaysOfSameGame = null;
        /// <summary>
        /// Play dates for Object, shared by GetDateRange and LoadStats; EarliestDate is read from
        /// element 0 and the day gaps subtract each play from the one before, so both expect the
        /// list in ascending date order. PlayerScores attached in one LoadStats run stay on these
        /// objects for later runs.
        /// </summary>
        List<Play> Plays = null;
        /// <summary>
        /// IDs of other, non-anonymous players seen in the window, kept free of duplicates by a
        /// Contains check.
        /// </summary>
        public List<int> PlayerIDs = null;
        /// <summary>
        /// PlayIDs holds only plays that count toward stats (IgnoreWinStats false); FullPlayIDs
        /// holds every play that passed the filters. PlayIDs is what the game list and expansion
        /// count queries receive.
        /// </summary>
        public List<int> PlayIDs = null;
        public List<int> FullPlayIDs = null;
        int hIndex = 0;
        public Base Object { get; set; }
        /// <summary>
        /// Player takes priority over Location; an unscoped summary yields null.
        /// </summary>
        public string ObjectName
        {
            get
            {
                if (Player != null)
                {
                    return Player.Name;
                }
                if (Location != null)
                {
                    return Location.Name;
                }
                return null;
            }
        }
        /// <summary>
        /// Both casts yield null when Object is null or of the other type, which is how the rest of
        /// the class tells the three scopes apart.
        /// </summary>
        public Player Player { get { return Object as Player; } }
        public Location Location { get { return Object as Location; } }
        /// <summary>
        /// A player summary shows that player's own record, so the label drops "Most".
        /// </summary>
        public string WinLabel { get { return Player == null ? "Most Wins: " : "Wins: "; } }
        public List<Game> GamesList { get; set; }
        public enum enOrderBy { Title = 0, TitleDesc, LocationCount, LocationCountDesc, PlayCount, PlayCountDesc, PlayerCount, PlayerCountDesc, WinCount, WinCountDesc, WinPct, WinPctDesc, Duration, DurationDesc, AvgScore, AvgScoreDesc, HighScore, HighScoreDesc}
        public enOrderBy orderBy = enOrderBy.PlayCountDesc;
        /// <summary>
        /// Backing fields for the notifying properties; LoadStats declares locals named playCount
        /// and ownedCount that hide two of them.
        /// </summary>
        int playCount = 0;
        int gameCount = 0;
        int ownedCount = 0;
        string expansionPlayCount = null;
        int totalDuration = 0;
        int playerCount = 0;
        int locationCount = 0;
        List<string> dateList = null;
        /// <summary>
        /// Writing this public field directly skips the setter, so SelectedDate is not reset and no
        /// change is announced.
        /// </summary>
        public string selectedDateOption = null;
        DateTime selectedDateTo;
        string mostWins = null;
        string highestWinPct = null;
        /// <summary>
        /// Totals behind HasData, reset on each load: plays for Object, and games either distinct
        /// among those plays or from the database when unscoped.
        /// </summary>
        int totalGameCount = 0;
        int totalPlayCount = 0;
        /// <summary>
        /// Read through ShowNewUser, which also requires HasData to be false.
        /// </summary>
        public bool showNewUser = false;
        bool durationStringToggle = false;

        /// <summary>
        /// Option strings matched by DateFrom, DateTo and ChartStepSize. GetDateRange offers only
        /// All, Year, Month, the three "Last" spans and Custom; This month and Last month are still
        /// handled, and any other string that parses as an integer is taken as a year.
        /// </summary>
        public const string DATE_ALL = "All";
        public const string DATE_YEAR = "Year";
        public const string DATE_MONTH = "Month";
        public const string DATE_LAST_6MONTHS = "Last 6 months";
        public const string DATE_LAST_30DAYS = "Last 30 days";
        public const string DATE_LAST_2WEEKS = "Last 2 weeks";
        public const string DATE_THIS_MONTH = "This month";
        public const string DATE_LAST_MONTH = "Last month";
        public const string DATE_CUSTOM = "Custom";

        /// <summary>
        /// Stays at the moment of construction until a load finds at least one play.
        /// </summary>
        public DateTime EarliestDate = DateTime.Now;

        /// <summary>
        /// Tags marked Show or Hide; only Game-type tags are compared against a game's GameTagIDs.
        /// </summary>
        public List<Tag> FilteredTags = null;

        /// <summary>
        /// Selected items have numeric names; int.Parse throws on any other name, and the catch in
        /// LoadStats then ends the run.
        /// </summary>
        public List<FilterItem> FilterPlayerCounts = null;

        public enum enStepSize { day, week, month, year }

        public Summary()
        {
        }

        /// <summary>
        /// Scopes the summary to one player, which turns off the HideWin* flags and limits win
        /// stats to that player's own score rows.
        /// </summary>
        public Summary(Player player)
        {
            Object = player;
            OnPropertyChanged("ObjectName");
            OnPropertyChanged("HideWinCount");
        }

        public Summary(Location location)
        {
            Object = location;
            OnPropertyChanged("ObjectName");
            OnPropertyChanged("HideWinCount");
        }

        /// <summary>
        /// Reloads play dates for Object and rebuilds the date options; call it before LoadStats so
        /// Plays and EarliestDate are set. Exceptions are logged and not rethrown, so the returned
        /// task still completes normally.
        /// </summary>
        public async Task GetDateRange()
        {
            await Task.Run(() =>
            {
                try
                {
                    Plays = App.Database.GetPlayDates(Object);
                    totalPlayCount = Plays.Count;

                    if (Object != null)
                    {
                        // A scoped summary counts only games it has plays for; the unscoped one
                        // takes the database total, so games never played still count toward
                        // HasData.
                        totalGameCount = Plays.Select(p => p.GameID).Distinct().Count();
                    }
                    else
                    {
                        totalGameCount = App.Database.GetTotalGameCount();
                    }

                    // Only the unscoped summary can show the new-user state; returning here leaves
                    // EarliestDate and DateList unchanged.
                    if (!HasData && Object == null)
                    {
                        ShowNewUser = true;
                        return;
                    }
                    else
                    {
                        ShowNewUser = false;
                    }

                    if (Plays.Count > 0)
                    {
                        EarliestDate = Plays[0].DateTime;
                    }

                    // The option list rebuilt on each call, compared below with the current one.
                    List<string> cmpList = new List<string>();

                    cmpList.Add(DATE_ALL);
                    cmpList.Add(DATE_YEAR);
                    cmpList.Add(DATE_MONTH);
                    cmpList.Add(DATE_LAST_6MONTHS);
                    cmpList.Add(DATE_LAST_30DAYS);
                    cmpList.Add(DATE_LAST_2WEEKS);
                    cmpList.Add(DATE_CUSTOM);

                    // The two loops check membership both ways, so DateList is replaced only when
                    // the sets differ; the same options in another order keep the existing list
                    // instance and the binding is not disturbed.
                    if (DateList == null)
                    {
                        DateList = cmpList;
                    }
                    else
                    {
                        foreach (string cmp in cmpList)
                        {
                            if (!DateList.Contains(cmp))
                            {
                                DateList = cmpList;
                                break;
                            }
                        }

                        foreach (string old in DateList)
                        {
                            if (!cmpList.Contains(old))
                            {
                                DateList = cmpList;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError(e, true);
                }
            });
        }

        /// <summary>
        /// Recomputes every statistic for the current window and filters. With forceUpdate false it
        /// reuses Plays from the last load, and if Plays is still null no play is counted.
        /// tagFilterType decides whether a game must match any or all of the shown tags, and any or
        /// all of the hidden tags to be removed.
        /// </summary>
        public async Task LoadStats(bool forceUpdate, CancellationToken cancelToken,
                                    TagListPage.enAnyAll tagFilterType = TagListPage.enAnyAll.Any)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Repeats the load half of GetDateRange without touching DateList or
                    // EarliestDate.
                    if (forceUpdate)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            return;
                        }

                        Plays = App.Database.GetPlayDates(Object);
                        totalPlayCount = Plays.Count;

                        if (Object != null)
                        {
                            totalGameCount = Plays.Select(p => p.GameID).Distinct().Count();
                        }
                        else
                        {
                            totalGameCount = App.Database.GetTotalGameCount();
                        }

                        if (!HasData && Object == null)
                        {
                            ShowNewUser = true;
                            return;
                        }
                        else
                        {
                            ShowNewUser = false;
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Loaded once per run instead of per play; a lookup returns an empty sequence
                    // for a play ID with no scores.
                    var playScores = App.Database.GetPlayerScores().ToLookup(p => p.PlayID);
                    var players = App.Database.GetAllPlayers().ToDictionary(p => p.ID);
                    // Starts with every game and shrinks by tag filter; plays whose game is no
                    // longer in this dictionary are skipped later.
                    Dictionary<int, Game> games = App.Database.GetGamesWithPlayDetails().ToDictionary(g => g.ID);
                    int i;

                    // Only take Games matching Tag filters
                    if (FilteredTags != null && FilteredTags.Count > 0)
                    {
                        if (FilteredTags.Any(t => t.Selection == Tag.enSelection.Show))
                        {
                            // Walks by index with ElementAt instead of foreach because entries are
                            // removed inside the loop, which a foreach over the dictionary would
                            // not allow. Games with no tags are dropped whenever any Show tag
                            // exists.
                            for (i = games.Count - 1; i >= 0; i--)
                            {
                                KeyValuePair<int, Game> kvp = games.ElementAt(i);
                                Game g = kvp.Value;
                                if (g.GameTagIDs != null && g.GameTagIDs.Count > 0)
                                {
                                    bool match = false;
                                    foreach (Tag t in FilteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Show))
                                    {
                                        // With All, the first missing shown tag removes the game.
                                        // With Any, the first shown tag found keeps it. Example:
                                        // shown tags 2 and 5, game tagged only 5: Any keeps it,
                                        // All removes it.
                                        if (tagFilterType == TagListPage.enAnyAll.All)
                                        {
                                            if (!g.GameTagIDs.Contains(t.ID))
                                            {
                                                games.Remove(g.ID);
                                                break; // Game requires ALL filtered tags, so don't need to check other tags
                                            }
                                        }
                                        else if (g.GameTagIDs.Contains(t.ID))
                                        {
                                            match = true;
                                            break;
                                        }
                                    }
                                    // If match not forced, but didn't find, remove
                                    if (!match && tagFilterType == TagListPage.enAnyAll.Any)
                                    {
                                        games.Remove(g.ID);
                                    }
                                }
                                else
                                {
                                    games.Remove(g.ID);
                                }
                            }
                        }

                        if (FilteredTags.Any(t => t.Selection == Tag.enSelection.Hide))
                        {
                            // Games with no tags survive this pass, and games already removed by
                            // the Show pass are not visited again since games.Count shrank.
                            for (i = games.Count - 1; i >= 0; i--)
                            {
                                KeyValuePair<int, Game> kvp = games.ElementAt(i);
                                Game g = kvp.Value;
                                if (g.GameTagIDs != null && g.GameTagIDs.Count > 0)
                                {
                                    bool match = true;
                                    foreach (Tag t in FilteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Hide))
                                    {
                                        // Any removes a game holding even one hidden tag; All
                                        // removes it only when it holds every hidden tag, e.g.
                                        // hidden tags 2 and 5 remove a game tagged 2, 5 and 7 but
                                        // keep one tagged only 2.
                                        if (tagFilterType == TagListPage.enAnyAll.Any)
                                        {
                                            if (g.GameTagIDs.Contains(t.ID))
                                            {
                                                games.Remove(g.ID);
                                                break;
                                            }
                                        }
                                        else // All
                                        {
                                            if (!g.GameTagIDs.Contains(t.ID))
                                            {
                                                match = false;
                                                break;
                                            }
                                        }
                                    }

                                    // Game has every hidden tag
                                    if (match && tagFilterType == TagListPage.enAnyAll.All)
                                    {
                                        games.Remove(g.ID);
                                    }
                                }
                            }
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The window is half-open, from DateFrom inclusive to DateTo exclusive.
                    IEnumerable<Play> playFilter = null;

                    if (Plays != null)
                    {
                        playFilter = Plays.Where(p => p.DateTime >= DateFrom && p.DateTime < DateTo);
                    }

                    int playCount = 0;
                    i = 0;

                    // Empty buckets for the whole window, so periods with no plays still plot as
                    // zero. Keys are added in ascending order and none are removed; the week
                    // lookup and the series split below both read them in that order.
                    var timelyPlayStats = new Dictionary<DateTime, int>();
                    DateTime stats = DateFrom;

                    while (stats < DateTo)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // Day buckets drop the time of day. Week buckets start on DateFrom's date
                        // and step by seven days, so a week starts on whatever weekday the window
                        // opens on.
                        if (ChartStepSize == enStepSize.day)
                        {
                            DateTime key = new DateTime(stats.Year, stats.Month, stats.Day);
                            timelyPlayStats.Add(key, 0);
                            stats = stats.AddDays(1);
                        }
                        else if (ChartStepSize == enStepSize.week)
                        {
                            DateTime key = new DateTime(stats.Year, stats.Month, stats.Day);
                            timelyPlayStats.Add(key, 0);
                            stats = stats.AddDays(7);
                        }
                        else if (ChartStepSize == enStepSize.year || ChartStepSize == enStepSize.month)
                        {
                            // Year and month steps both bucket per calendar month; the year step
                            // differs only in grouping series by year at the end. Example: Year
                            // for a past year spans 365 or 366 days, which is not over 366, so
                            // ChartStepSize gives month.
                            DateTime key = new DateTime(stats.Year, stats.Month, 1);
                            timelyPlayStats.Add(key, 0);
                            stats = stats.AddMonths(1);
                        }

                        i++;
                    }

                    DaysOfWeekChartData = new StatDictionary();
                    PlayersData = new PlayedWithStatDictionary();
                    PlayerCountPieChartData = new StatDictionary();
                    PlayerCountPieChartData.MaxSliceCount = int.MaxValue;
                    LocationPieChartData = new StatDictionary();
                    PlayerIDs = new List<int>();
                    DaysBetweenPlays = new DaysBetweenStatDictionary();
                    DaysBetweenPlaysOfSameGame = new DaysBetweenStatDictionary();
                    StatDictionary playerWinStats = new StatDictionary();
                    PlayIDs = new List<int>();
                    FullPlayIDs = new List<int>();
                    DateTime? lastPlayDate = null;
                    Dictionary<int, DateTime?> lastGamePlayDates = new Dictionary<int, DateTime?>();

                    List<int> filterPlayerCounts = new List<int>();

                    if (FilterPlayerCounts != null)
                    {
                        foreach (FilterItem fi in FilterPlayerCounts)
                        {
                            if (fi.IsSelected)
                            {
                                // The selected player counts are later compared with the number of
                                // score rows on a play.
                                filterPlayerCounts.Add(int.Parse(fi.Name));
                            }
                        }
                    }

                    if (!playFilter.IsNullOrEmpty())
                    {
                        if (PlayerFilter != null)
                        {
                            // Prepares the filter's sorted ID string before the loop, so the Exact
                            // case can compare it with each play's SortedPlayerIDs.
                            PlayerFilter.SetSortedPlayerIDs();
                        }

                        foreach (Play p in playFilter)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Skip plays that don't have a matching filtered game
                            if (games != null && !games.ContainsKey(p.GameID))
                            {
                                continue;
                            }

                            // Player scores may have already been loaded
                            if (p.PlayerScores == null)
                            {
                                p.PlayerScores = playScores[p.ID].ToList();
                            }

                            // With no count selected every play passes; otherwise the play needs
                            // scores and its score-row count must be one of the selected counts,
                            // so a play without scores is dropped.
                            if (filterPlayerCounts.IsNullOrEmpty() ||
                                (!p.PlayerScores.IsNullOrEmpty() && filterPlayerCounts.Contains(p.PlayerScores.Count)))
                            {
                                if (!p.PlayerScores.IsNullOrEmpty() && PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                                {
                                    // Example with selected players A and B and a play with only
                                    // A: Exact and All skip it, while Any and Only keep it. Only
                                    // rejects a play with anyone outside the selection, so A, B
                                    // and C is skipped.
                                    switch (PlayerFilter.Type)
                                    {
                                        case PlayerFilter.enType.Exact:
                                            if (!String.Equals(p.SortedPlayerIDs, PlayerFilter.SortedPlayerIDs))
                                            {
                                                continue;
                                            }
                                            break;
                                        case PlayerFilter.enType.All:
                                            bool hasAll = true;
                                            foreach (Player player in PlayerFilter.SelectedPlayers)
                                            {
                                                if (!p.PlayerScores.Any(ps => ps.PlayerID == player.ID))
                                                {
                                                    hasAll = false;
                                                    break;
                                                }
                                            }
                                            if (!hasAll)
                                            {
                                                continue;
                                            }
                                            break;
                                        case PlayerFilter.enType.Any:
                                            if (!p.PlayerScores.Any(ps => PlayerFilter.SelectedPlayers.Any(player => player.ID == ps.PlayerID)))
                                            {
                                                continue;
                                            }
                                            break;
                                        case PlayerFilter.enType.Only:
                                            if (p.PlayerScores.Any(ps => !PlayerFilter.SelectedPlayers.Any(player => player.ID == ps.PlayerID)))
                                            {
                                                continue;
                                            }
                                            break;
                                    }
                                }
                                else if (p.PlayerScores.IsNullOrEmpty() && PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                                {
                                    continue;
                                }

                                FullPlayIDs.Add(p.ID);

                                // Plays marked IgnoreWinStats reach FullPlayIDs but stay out of
                                // every chart, PlayCount, PlayIDs and win totals.
                                if (!p.IgnoreWinStats)
                                {
                                    if (!lastGamePlayDates.ContainsKey(p.GameID))
                                    {
                                        lastGamePlayDates.Add(p.GameID, null);
                                    }
                                    // The first play of each game records a gap of 0. The cast
                                    // truncates, so a play at 10:00 followed by one at 09:00 three
                                    // days later gives 2.96 days and a gap of 2.
                                    int gameBetweenDays = 0;
                                    if (lastGamePlayDates[p.GameID] != null)
                                    {
                                        gameBetweenDays = (int)(p.DateTime - (DateTime)lastGamePlayDates[p.GameID]).TotalDays;
                                    }
                                    lastGamePlayDates[p.GameID] = p.DateTime;
                                    DaysBetweenPlaysOfSameGame.Add(gameBetweenDays.ToString(), 1);

                                    // Gap since the previous counted play of any game, again 0 for
                                    // the first play and truncated to whole days.
                                    int betweenDays = 0;
                                    if (lastPlayDate != null)
                                    {
                                        betweenDays = (int)(p.DateTime - (DateTime)lastPlayDate).TotalDays;
                                    }

                                    lastPlayDate = p.DateTime;
                                    DaysBetweenPlays.Add(betweenDays.ToString(), 1);

                                    var day = p.DateTime.DayOfWeek.ToString()?.Substring(0, 3) ?? "";
                                    DaysOfWeekChartData.Add(day, 1);

                                    if (p.PlayerCount > 0)
                                    {
                                        PlayerCountPieChartData.Add(String.Format("{0}p", p.PlayerCount), 1);
                                    }

                                    // A location summary leaves its location chart empty, so
                                    // LocationCount is 0 there; plays with no location name are
                                    // not counted.
                                    if (Location == null && !String.IsNullOrEmpty(p.LocationName))
                                    {
                                        LocationPieChartData.Add(p.LocationName, 1);
                                    }

                                    if (ChartStepSize == enStepSize.day)
                                    {
                                        DateTime key = new DateTime(p.DateTime.Year, p.DateTime.Month, p.DateTime.Day);
                                        if (timelyPlayStats.ContainsKey(key))
                                        {
                                            timelyPlayStats[key]++;
                                        }
                                    }
                                    else if (ChartStepSize == enStepSize.week)
                                    {
                                        // Picks the last bucket key on or before the play's day.
                                        // Example: keys on days 1, 8 and 15 put a play on day 10
                                        // into the day-8 bucket. A play before the first key finds
                                        // no bucket and is not counted.
                                        DateTime playDay = new DateTime(p.DateTime.Year, p.DateTime.Month, p.DateTime.Day);
                                        DateTime? weekKey = null;
                                        foreach (DateTime key in timelyPlayStats.Keys)
                                        {
                                            if (key > playDay)
                                            {
                                                break;
                                            }
                                            weekKey = key;
                                        }
                                        if (weekKey != null)
                                        {
                                            timelyPlayStats[(DateTime)weekKey]++;
                                        }
                                    }
                                    else if (ChartStepSize == enStepSize.year || ChartStepSize == enStepSize.month)
                                    {
                                        DateTime key = new DateTime(p.DateTime.Year, p.DateTime.Month, 1);
                                        if (timelyPlayStats.ContainsKey(key))
                                        {
                                            timelyPlayStats[key]++;
                                        }
                                    }

                                    if (p.PlayerScores == null)
                                    {
                                        p.PlayerScores = playScores[p.ID].ToList();
                                    }

                                    if (!p.PlayerScores.IsNullOrEmpty())
                                    {
                                        foreach (PlayerScore ps in p.PlayerScores)
                                        {
                                            if (cancelToken.IsCancellationRequested)
                                            {
                                                return;
                                            }

                                            // Resolves the score's Player from the preloaded
                                            // dictionary; an unknown ID leaves Player null and the
                                            // score is skipped below.
                                            if (ps.Player == null && ps.PlayerID > 0 && !players.IsNullOrEmpty() && players.TryGetValue(ps.PlayerID, out Player scorePlayer))
                                            {
                                                ps.Player = scorePlayer;
                                            }

                                            if (ps.Player != null)
                                            {
                                                // Only count wins for plays belonging to the selected player or location
                                                if (Object == null ||
                                                    (Location != null && p.LocationID == Location.ID) ||
                                                    (Player != null && ps.PlayerID == Player.ID))
                                                {
                                                    // The win code below reads each entry's Value as
                                                    // wins and its Count as plays.
                                                    playerWinStats.Add(ps.Player.Name, ps.Victory ? 1 : 0, 1);
                                                }

                                                // The summary's own player is left out of
                                                // PlayersData and PlayerIDs by comparing names.
                                                if (Player == null || !Player.Name.Equals(ps.Player.Name))
                                                {
                                                    PlayersData.Add(ps.Player.Name, 1);

                                                    if (!ps.Player.IsAnon && !PlayerIDs.Contains(ps.PlayerID))
                                                    {
                                                        PlayerIDs.Add(ps.PlayerID);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    playCount++;
                                    PlayIDs.Add(p.ID);
                                }
                            }
                        }
                    }

                    PlayCount = playCount;

                    // A player summary shows no player count; otherwise it is the number of
                    // distinct names in PlayersData.
                    if (Player == null && PlayersData != null)
                    {
                        PlayerCount = PlayersData.Count;
                    }
                    else
                    {
                        PlayerCount = 0;
                    }

                    if (playerWinStats.Count > 0)
                    {
                        GameStat playerWinStat = null;
                        GameStat playerWinPctStat = null;
                        foreach (GameStat stat in playerWinStats.Values)
                        {
                            // Calculate Win Percentage
                            stat.Percentage = stat.Value / stat.Count * 100m;

                            // Strict comparisons keep the first entry on a tie.
                            if (playerWinStat == null || stat.Value > playerWinStat.Value)
                            {
                                playerWinStat = stat;
                            }

                            // Win percentage leaders need at least 10 plays, so a 1-of-1 record
                            // cannot lead.
                            if (stat.Count >= 10 && (playerWinPctStat == null || stat.Percentage > playerWinPctStat.Percentage))
                            {
                                playerWinPctStat = stat;
                            }
                        }

                        // Math.Round on a decimal rounds half to even, so 12.5% shows as 12% and
                        // 13.5% as 14%. A player summary shows only its own record and no win
                        // percentage leader.
                        if (Player == null)
                        {
                            MostWins = playerWinStat != null
                                ? $"{playerWinStat.Label} {playerWinStat.Value}/{playerWinStat.Count} ({Math.Round((decimal)playerWinStat.Percentage, 0)}%)"
                                : null;
                            HighestWinPct = playerWinPctStat != null
                                ? $"{playerWinPctStat.Label} {Math.Round((decimal)playerWinPctStat.Percentage, 0)}% ({playerWinPctStat.Value}/{playerWinPctStat.Count})"
                                : null;
                        }
                        else
                        {
                            MostWins = playerWinStat != null
                                ? $"{playerWinStat.Value}/{playerWinStat.Count} ({Math.Round((decimal)playerWinStat.Percentage, 0)}%)"
                                : null;
                            HighestWinPct = null;
                        }
                    }
                    else
                    {
                        MostWins = null;
                        HighestWinPct = null;
                    }

                    if (!LocationPieChartData.IsNullOrEmpty())
                    {
                        // Number of distinct location names charted in the window.
                        LocationCount = LocationPieChartData.Count();
                    }
                    else
                    {
                        LocationCount = 0;
                    }

                    // Keys ascend, so each new year starts a new series and every month bucket of
                    // that year joins it.
                    if (ChartStepSize == enStepSize.year)
                    {
                        LastMonthPlaysData = new List<List<DataPoint>>();
                        int year = 0;

                        foreach (KeyValuePair<DateTime, int> pair in timelyPlayStats)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            if (pair.Key.Year > year)
                            {
                                year = pair.Key.Year;
                                LastMonthPlaysData.Add(new List<DataPoint>());
                            }

                            if (LastMonthPlaysData.Count > 0)
                            {
                                LastMonthPlaysData[LastMonthPlaysData.Count - 1].Add(new DataPoint(DateTimeAxis.ToDouble(pair.Key), pair.Value));
                            }
                        }
                    }
                    else
                    {
                        LastMonthPlaysData = new List<List<DataPoint>>();
                        int year = 0;
                        int month = 0;

                        foreach (KeyValuePair<DateTime, int> pair in timelyPlayStats)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Since keys ascend, this condition starts a new series whenever the
                            // month changes, so day and week points are grouped per calendar month
                            // and month buckets each get their own series.
                            if (pair.Key.Year > year || pair.Key.Month > month)
                            {
                                year = pair.Key.Year;
                                month = pair.Key.Month;
                                LastMonthPlaysData.Add(new List<DataPoint>());
                            }

                            if (LastMonthPlaysData.Count > 0)
                            {
                                LastMonthPlaysData[LastMonthPlaysData.Count - 1].Add(new DataPoint(DateTimeAxis.ToDouble(pair.Key), pair.Value));
                            }
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The loop below raises HIndex by one for each game, in list order, whose
                    // PlayCount exceeds the current value and stops at the first that does not, so
                    // the result is an h-index only when GamesList arrives sorted by PlayCount
                    // descending. Example: counts 9, 7, 4, 3, 1 give 3, and the fourth game is
                    // marked IsLastHIndex.
                    HIndex = 0;

                    // A player filter that matched nothing yields an empty game list without
                    // querying.
                    if (PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty() && PlayIDs.IsNullOrEmpty())
                    {
                        GamesList = new List<Game>();
                    }
                    else
                    {
                        GamesList = App.Database.GetGamesDetailsList(DateFrom, DateTo, Object, PlayIDs);
                    }

                    GameCount = GamesList.Count;
                    int ownedCount = 0;
                    int duration = 0;

                    bool hIndexSet = false;
                    foreach (Game game in GamesList)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (Player != null)
                        {
                            game.HidePlayerCount = true;
                            // Integer truncation: 2 wins in 3 plays gives 66.
                            game.WinPct = (int)((float)game.WinCount / game.PlayCount * 100);
                        }
                        else
                        {
                            game.HideWinCount = true;
                            game.HideWinPct = true;
                            game.HideAvgScore = true;
                            game.HideHighScore = true;
                        }

                        if (Location != null)
                        {
                            game.HideLocationCount = true;
                        }

                        game.HideDuration = (game.AverageDuration == 0);
                        // The average is weighted by base plays plus expansion plays and summed in
                        // seconds, as TotalDurationString reads the total. Example: an average of
                        // 1800 over 3 plays and 1 expansion play adds 7200, shown as "2 h 0 m".
                        duration += (game.AverageDuration * (game.PlayCount + game.ExpansionPlayCount));

                        if (game.IsOwned)
                        {
                            ownedCount++;
                        }

                        // If every game raised the index, no game is marked and hIndexSet stays
                        // false.
                        if (!hIndexSet)
                        {
                            if (game.PlayCount > HIndex)
                            {
                                HIndex++;
                            }
                            else
                            {
                                game.IsLastHIndex = true;
                                hIndexSet = true;
                            }
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    NextHIndex = "";

                    // Lists at most five games, chosen only from the first HIndex + 1 entries,
                    // that still have fewer than HIndex + 1 plays, each with the plays it needs.
                    // Example: counts 9, 7, 4, 3, 1 give h 3, so only the fourth game qualifies
                    // and the text reads its title with " x1".
                    if ((Location == null && hIndexSet && SelectedDateOption == DATE_ALL) ||
                        (DateTo.Year == DateTime.Now.Year && SelectedDateOption != DATE_LAST_MONTH))
                    {
                        int count = 0;
                        int allcount = 0;
                        foreach (Game gameStat in GamesList)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            if (gameStat.PlayCount < HIndex + 1 && allcount < HIndex + 1 && count < 5)
                            {
                                if (!String.IsNullOrEmpty(NextHIndex))
                                {
                                    NextHIndex += "\n";
                                }
                                NextHIndex += gameStat.Title + " x" + (HIndex + 1 - gameStat.PlayCount);
                                count++;
                            }
                            allcount++;
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Skips the query for the same empty-match case as the game list above.
                    if (PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty() && PlayIDs.IsNullOrEmpty())
                    {
                        ExpansionPlayCount = "0";
                    }
                    else
                    {
                        int expPlayCount = App.Database.GetExpansionPlayCount(DateFrom, DateTo, Object, PlayIDs);
                        ExpansionPlayCount = expPlayCount.ToString();
                    }

                    // Only the unscoped summary and the summary for the player marked IsMe update
                    // OwnedCount; other summaries keep whatever value it held before.
                    if (Player == null || Player.IsMe)
                    {
                        OwnedCount = ownedCount;
                    }

                    TotalDuration = duration;

                    // HasData and NextHIndex have no notifying setters, so their changes are
                    // announced here once all work is done.
                    OnPropertyChanged("HasData");
                    OnPropertyChanged("NextHIndex");
                }
                catch (Exception e)
                {
                    Log.WriteError(e, true);
                }
            });
        }

        /// <summary>
        /// The h-index: the largest h such that h games each have at least h plays in the window,
        /// as computed by LoadStats.
        /// </summary>
        public int HIndex
        {
            get
            {
                return hIndex;
            }
            set
            {
                if (hIndex != value)
                {
                    hIndex = value;
                    OnPropertyChanged("HIndex");
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no notification; LoadStats announces it explicitly after
        /// building it.
        /// </summary>
        public string NextHIndex { get; set; }

        public int PlayCount
        {
            get
            {
                return playCount;
            }
            set
            {
                if (playCount != value)
                {
                    playCount = value;
                    OnPropertyChanged("PlayCount");
                }
            }
        }

        public int GameCount
        {
            get
            {
                return gameCount;
            }
            set
            {
                if (gameCount != value)
                {
                    gameCount = value;
                    OnPropertyChanged("GameCount");
                }
            }
        }

        public int OwnedCount
        {
            get
            {
                return ownedCount;
            }
            set
            {
                if (ownedCount != value)
                {
                    ownedCount = value;
                    OnPropertyChanged("OwnedCount");
                }
            }
        }

        /// <summary>
        /// Held as text; LoadStats sets "0" when a player filter matched no plays.
        /// </summary>
        public string ExpansionPlayCount
        {
            get
            {
                return expansionPlayCount;
            }
            set
            {
                if (expansionPlayCount != value)
                {
                    expansionPlayCount = value;
                    OnPropertyChanged("ExpansionPlayCount");
                }
            }
        }

        /// <summary>
        /// Total seconds of play; the setter also announces TotalDurationString, which depends on
        /// it.
        /// </summary>
        public int TotalDuration
        {
            get
            {
                return totalDuration;
            }
            set
            {
                if (totalDuration != value)
                {
                    totalDuration = value;
                    OnPropertyChanged("TotalDuration");
                    OnPropertyChanged("TotalDurationString");
                }
            }
        }

        /// <summary>
        /// Shows days, hours and minutes and drops seconds, starting from the largest nonzero part.
        /// Example: 93784 seconds is 1 day 2 h 3 m 4 s and shows "1 d 2 h 3 m"; 3599 shows "59 m";
        /// zero shows an empty string.
        /// </summary>
        public string TotalDurationString
        {
            get
            {
                if (TotalDuration > 0)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(TotalDuration);
                    if (ts.Days > 0)
                    {
                        return String.Format("{0:%d} d {0:%h} h {0:%m} m", ts);
                    }
                    else if (ts.Hours > 0)
                    {
                        return String.Format("{0:%h} h {0:%m} m", ts);
                    }
                    else
                    {
                        return String.Format("{0:%m} m", ts);
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        public int PlayerCount
        {
            get
            {
                return playerCount;
            }
            set
            {
                if (playerCount != value)
                {
                    playerCount = value;
                    OnPropertyChanged("PlayerCount");
                }
            }
        }

        public int LocationCount
        {
            get
            {
                return locationCount;
            }
            set
            {
                if (locationCount != value)
                {
                    locationCount = value;
                    OnPropertyChanged("LocationCount");
                }
            }
        }

        /// <summary>
        /// The four Hide flags are true unless the summary is scoped to a player, matching the
        /// per-game flags LoadStats sets.
        /// </summary>
        public bool HideWinCount
        {
            get
            {
                return Player == null;
            }
        }

        public bool HideWinPct
        {
            get
            {
                return Player == null;
            }
        }

        public bool HideAvgScore
        {
            get
            {
                return Player == null;
            }
        }

        public bool HideHighScore
        {
            get
            {
                return Player == null;
            }
        }

        /// <summary>
        /// Replaced by GetDateRange only when its set of options changes, which keeps a bound
        /// picker stable.
        /// </summary>
        public List<string> DateList
        {
            get
            {
                return dateList;
            }
            set
            {
                if (dateList != value)
                {
                    dateList = value;
                    OnPropertyChanged("DateList");
                }
            }
        }

        /// <summary>
        /// Null and repeated values are ignored. Year and Month move SelectedDate to the start of
        /// the current year or month. Custom does not announce DateDisplay here because the
        /// SelectedDateTo setter does that once the end date is chosen.
        /// </summary>
        public string SelectedDateOption
        {
            get
            {
                return selectedDateOption;
            }
            set
            {
                if (selectedDateOption != value && value != null)
                {
                    selectedDateOption = value;
                    OnPropertyChanged("SelectedDateOption");

                    if (selectedDateOption == DATE_YEAR)
                    {
                        SelectedDate = new DateTime(DateTime.Now.Year, 1, 1);
                    }
                    else if (selectedDateOption == DATE_MONTH)
                    {
                        SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    }

                    if (selectedDateOption != DATE_CUSTOM)
                    {
                        OnPropertyChanged("DateDisplay");
                    }

                    OnPropertyChanged("ShowDateButtons");
                    OnPropertyChanged("ShowDateLabel");
                }
            }
        }

        /// <summary>
        /// Start of the window for Year, Month and Custom; this property raises no change event.
        /// </summary>
        public DateTime SelectedDate { get; set; }

        /// <summary>
        /// Announces DateDisplay on every set, even when the value is unchanged.
        /// </summary>
        public DateTime SelectedDateTo
        {
            get => selectedDateTo;
            set
            {
                selectedDateTo = value;
                OnPropertyChanged("DateDisplay");
            }
        }

        /// <summary>
        /// Empty for the rolling and All options, which show no date label.
        /// </summary>
        public string DateDisplay
        {
            get
            {
                if (SelectedDateOption == DATE_YEAR)
                {
                    return DateFrom.Year.ToString();
                }
                else if (SelectedDateOption == DATE_MONTH)
                {
                    return DateFrom.ToString("MMM yyyy");
                }
                else if (SelectedDateOption == DATE_CUSTOM)
                {
                    return DateFrom.ToString("dd MMM yy") + " - " + DateTo.ToString("dd MMM yy");
                }
                return "";
            }
        }

        public bool ShowDateLabel
        {
            get
            {
                return SelectedDateOption == DATE_YEAR || SelectedDateOption == DATE_MONTH ||
                      SelectedDateOption == DATE_CUSTOM;
            }
        }

        public bool ShowDateButtons
        {
            get { return SelectedDateOption == DATE_YEAR || SelectedDateOption == DATE_MONTH; }
        }

        public string MostWins
        {
            get
            {
                return mostWins;
            }
            set
            {
                if (mostWins != value)
                {
                    mostWins = value;
                    OnPropertyChanged("MostWins");
                }
            }
        }

        public string HighestWinPct
        {
            get
            {
                return highestWinPct;
            }
            set
            {
                if (highestWinPct != value)
                {
                    highestWinPct = value;
                    OnPropertyChanged("HighestWinPct");
                }
            }
        }

        /// <summary>
        /// True when either total from the last load is above zero.
        /// </summary>
        public bool HasData
        {
            get
            {
                return (totalGameCount + totalPlayCount) > 0;
            }
        }

        /// <summary>
        /// Stays false once data exists, whatever was last set.
        /// </summary>
        public bool ShowNewUser
        {
            get
            {
                return showNewUser && !HasData;
            }
            set
            {
                showNewUser = value;
                OnPropertyChanged("ShowNewUser");
            }
        }

        /// <summary>
        /// Pushes the new value to every game currently listed; games loaded afterwards are not
        /// updated by this setter.
        /// </summary>
        public bool DurationStringToggle
        {
            get
            {
                return durationStringToggle;
            }
            set
            {
                durationStringToggle = value;

                if (!GamesList.IsNullOrEmpty())
                {
                    GamesList.ForEach(g =>
                    {
                        g.DurationStringToggle = value;
                    });
                }

                OnPropertyChanged("DurationStringToggle");
            }
        }

        /// <summary>
        /// Recomputed on every read from DateTime.Now, so the rolling windows shift slightly
        /// between reads. All starts on the first of EarliestDate's month. Any other string that
        /// parses as an integer Y starts on 1 January of Y, and anything else, null included, falls
        /// back to EarliestDate.
        /// </summary>
        public DateTime DateFrom
        {
            get
            {
                DateTime dt = SelectedDateOption switch
                {
                    DATE_ALL => new DateTime(EarliestDate.Year, EarliestDate.Month, 1),
                    DATE_LAST_6MONTHS => DateTime.Now.AddMonths(-6),
                    DATE_LAST_30DAYS => DateTime.Now.AddDays(-30),
                    DATE_LAST_2WEEKS => DateTime.Now.AddDays(-14),
                    DATE_LAST_MONTH => new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1),
                    DATE_THIS_MONTH => new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
                    DATE_YEAR => SelectedDate,
                    DATE_MONTH => SelectedDate,
                    DATE_CUSTOM => SelectedDate,
                    _ => int.TryParse(SelectedDateOption, out int year) ? new DateTime(year, 1, 1) : EarliestDate,
                };
                return dt;
            }
        }

        /// <summary>
        /// Exclusive end of the window. Rolling options and the current year end one day past now,
        /// so plays timed later today still count. A past year Y ends on 1 January of Y + 1, and
        /// Month ends one month after SelectedDate.
        /// </summary>
        public DateTime DateTo
        {
            get
            {
                DateTime dt = SelectedDateOption switch
                {
                    DATE_ALL => DateTime.Now.AddDays(1),
                    DATE_LAST_6MONTHS => DateTime.Now.AddDays(1),
                    DATE_LAST_30DAYS => DateTime.Now.AddDays(1),
                    DATE_LAST_2WEEKS => DateTime.Now.AddDays(1),
                    DATE_THIS_MONTH => new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1),
                    DATE_LAST_MONTH => new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1).AddMonths(1),
                    DATE_YEAR => SelectedDate.Year == DateTime.Now.Year
                        ? DateTime.Now.AddDays(1)
                        : new DateTime(SelectedDate.Year + 1, 1, 1),
                    DATE_MONTH => SelectedDate.AddMonths(1),
                    DATE_CUSTOM => SelectedDateTo,
                    _ => int.TryParse(SelectedDateOption, out int year)
                        ? (year == DateTime.Now.Year ? DateTime.Now.AddDays(1) : new DateTime(year + 1, 1, 1))
                        : DateTime.Now.AddDays(1),
                };
                return dt;
            }
        }

        /// <summary>
        /// All longer than 366 days groups by year. Fixed options then pick week or day, and any
        /// other choice falls back on the span: over 366 days year, over 180 month, over 90 week,
        /// else day. Example: a Custom span of 100 days gives week.
        /// </summary>
        public enStepSize ChartStepSize
        {
            get
            {
                enStepSize step;
                if (SelectedDateOption == DATE_ALL && (DateTo - DateFrom).TotalDays > 366)
                {
                    step = enStepSize.year;
                }
                else if (SelectedDateOption == DATE_LAST_6MONTHS)
                {
                    step = enStepSize.week;
                }
                else if (SelectedDateOption == DATE_LAST_30DAYS ||
                         SelectedDateOption == DATE_LAST_2WEEKS ||
                         SelectedDateOption == DATE_THIS_MONTH ||
                         SelectedDateOption == DATE_LAST_MONTH)
                {
                    step = enStepSize.day;
                }
                else if ((DateTo - DateFrom).TotalDays > 366)
                {
                    step = enStepSize.year;
                }
                else if ((DateTo - DateFrom).TotalDays > 180)
                {
                    step = enStepSize.month;
                }
                else if ((DateTo - DateFrom).TotalDays > 90)
                {
                    step = enStepSize.week;
                }
                else
                {
                    step = enStepSize.day;
                }
                return step;
            }
        }

        /// <summary>
        /// When null or with no selected players, no play is filtered by player.
        /// </summary>
        public PlayerFilter PlayerFilter { get; set; }
    }
}
