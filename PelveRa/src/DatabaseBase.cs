/*
 * Wraps one shared sqlite-net connection holding the app's games, plays, players, scores, tags and
 * groups. The constructor opens the database file, turns on write-ahead logging and creates or
 * updates the tables. Most members are short reads or saves. The statistics and filtered queries
 * are built by string concatenation: a base SELECT, then the optional left joins from FilterJoin,
 * then a WHERE clause, then the "and ..." fragments from FilterCondition, which assume the play
 * table is aliased p. Results map onto model classes by column alias, so a computed column such as
 * PlayCount or statName only reaches a property with that name. The connection is a static field,
 * so every instance shares it, and building a new instance replaces it.
 */
using Plugin.InAppBilling;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa
{
    /// <summary>
    /// Has no instance state of its own: every member reads or writes the static Database
    /// connection, so instances differ only in when they were built.
    /// </summary>
    public class DatabaseBase
    {
        /// <summary>
        /// Stays null until the first constructor runs, so calling any query method before an
        /// instance has been built throws NullReferenceException.
        /// </summary>
        public static SQLiteConnection Database;

        public DatabaseBase()
        {
            // ReadWrite with Create opens the file at Constants.DatabasePath, or creates it when
            // it is absent. The final true is sqlite-net's storeDateTimeAsTicks argument, which
            // controls how DateTime properties are written.
            Database = new SQLiteConnection(Constants.DatabasePath, 
                SQLiteOpenFlags.ReadWrite | 
                SQLiteOpenFlags.Create | 
                SQLiteOpenFlags.SharedCache, true);
            // Write-ahead logging is stored in the database file itself and lets readers keep
            // reading while a write is in progress.
            Database.EnableWriteAheadLogging();
            // Must come after the assignment above, because CreateTable reads
            // Database.TableMappings and calls CreateTables on the new connection.
            Initialize();
        }

        /// <summary>
        /// Empties the same table types Initialize creates, by dropping and recreating each one,
        /// and then tells listeners to reload. A type that this connection has not mapped is
        /// skipped by DeleteTable.
        /// </summary>
        public void DeleteDatabase()
        {
            DeleteTable<PlayerScoreRole>();
            DeleteTable<PlayTag>();
            DeleteTable<GameTag>();
            DeleteTable<Tag>();
            DeleteTable<ObjectGroup>();
            DeleteTable<ExpansionPlay>();
            DeleteTable<Game>();
            DeleteTable<Play>();
            DeleteTable<Player>();
            DeleteTable<PlayerScore>();
            DeleteTable<Round>();
            DeleteTable<RoundScore>();
            DeleteTable<Role>();
            DeleteTable<ScoreSheet>();
            DeleteTable<Location>();
            DeleteTable<ShareMap>();
            // Subscribers only receive these messages if they subscribed with sender type MainPage
            // and the exact names "RefreshGames" and "RefreshPlays". The sender is App.RootPage.
            MessagingCenter.Send<MainPage>(App.RootPage, "RefreshGames");
            MessagingCenter.Send<MainPage>(App.RootPage, "RefreshPlays");

        }

        /// <summary>
        /// The ToString name of each value becomes the zip entry name in SaveExport, for example
        /// Plays gives "Plays.json", so renaming a value changes the exported file layout.
        /// </summary>
        public enum enExportType { Plays, ObjectGroups, ScoreSheets, Tags, Images }

        /// <summary>
        /// Writes the chosen tables to a zip file at path, one JSON entry each. Images are the
        /// image tags, which backups leave out.
        /// </summary>
        public void SaveExport(List<enExportType> types, string path)
        {
            // ZipFile.Open in Create mode opens the file as a new file and fails if one already
            // exists at path, so any earlier export is removed first. File.Delete does nothing
            // when the file is missing.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Entries are written in the order of the list. Each entry is finished before the
                // next one starts.
                foreach (enExportType type in types)
                {
                    object rows;
                    switch (type)
                    {
                        // Uses GetPlays with its default of no ordering, so only plays with
                        // IsActive = 0 are exported, each with its LocationName,
                        // ExpansionPlayCount and TagString columns.
                        case enExportType.Plays: rows = GetPlays(); break;
                        case enExportType.ObjectGroups: rows = GetObjectGroups(); break;
                        case enExportType.ScoreSheets: rows = GetScoreSheets(); break;
                        // Image tags are removed here so they appear only when Images is also
                        // selected, where the default branch writes them to their own entry.
                        case enExportType.Tags: rows = GetTags().Where(t => t.TagType != Tag.enTagType.Image).ToList(); break;
                        // Every value not matched above, which among the declared values is only
                        // Images, lands here.
                        default: rows = GetTags(Tag.enTagType.Image); break;
                    }
                    // A ZipArchive in Create mode allows only one open entry stream at a time. The
                    // using block disposes the writer, and with it the entry stream, before the
                    // loop creates the next entry.
                    using (var writer = new StreamWriter(zip.CreateEntry(type + ".json").Open()))
                        App.JsonSerializer.Serialize(writer, rows);
                }
            }
        }

        /// <summary>
        /// Creates or updates each table in turn. An exception is logged and swallowed, so the
        /// tables listed after the one that failed are not created, and the constructor still
        /// finishes.
        /// </summary>
        void Initialize()
        {
            try
            {
                CreateTable<PlayerScoreRole>();
                CreateTable<PlayTag>();
                CreateTable<GameTag>();
                CreateTable<Tag>();
                CreateTable<ObjectGroup>();
                CreateTable<ExpansionPlay>();
                CreateTable<Game>();
                CreateTable<Play>();
                CreateTable<Player>();
                CreateTable<PlayerScore>();
                CreateTable<Round>();
                CreateTable<RoundScore>();
                CreateTable<Role>();
                CreateTable<ScoreSheet>();
                CreateTable<Location>();
                CreateTable<ShareMap>();
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// TableMappings lists only the types this connection has mapped so far, and they are
        /// matched by the short type name alone. A fresh connection has mapped nothing, so at
        /// startup this reaches CreateTables for every type. sqlite-net's CreateTables creates a
        /// missing table and adds columns for properties that are new.
        /// </summary>
        void CreateTable<T>() where T : Base
        {
            if (!Database.TableMappings.Any(m => m.MappedType.Name == typeof(T).Name))
            {
                Database.CreateTables(CreateFlags.None, typeof(T));
            }
        }

        /// <summary>
        /// Only acts on a type this connection has already mapped, which after Initialize means
        /// every type it created. Dropping and recreating leaves an empty table with the current
        /// column set, and DeleteAll then runs on that new table.
        /// </summary>
        void DeleteTable<T>() where T : Base
        {
            if (Database.TableMappings.Any(m => m.MappedType.Name == typeof(T).Name))
            {
                Database.DropTable<T>();
                Database.CreateTables(CreateFlags.None, typeof(T));
                Database.DeleteAll<T>();
                return;
            }
        }
        
        /// <summary>
        /// Clears the active flag on every play. After this GetActivePlay returns null, and every
        /// play passes the IsActive = 0 filters used by the list and latest-play queries.
        /// </summary>
        public void UpdateActivePlays()
        {
            Database.Execute($"UPDATE Play SET IsActive = 0");
        }

        /// <summary>
        /// Resets GameType to 0 on every game row, whatever its previous value.
        /// </summary>
        public void UpdateGameType()
        {
            Database.Execute($"UPDATE Game SET GameType = 0");
        }

        /// <summary>
        /// Sets HasStartPlayer to 1 on every score sheet.
        /// </summary>
        public void UpdateScoresheetHasStartPlayer()
        {
            Database.Execute($"UPDATE ScoreSheet SET HasStartPlayer = 1");
        }

        /// <summary>
        /// Rows with a NULL IgnoreWinStats would otherwise fail every "IgnoreWinStats &lt;&gt; 1"
        /// test below, because comparing NULL gives NULL and not true, and those plays would drop
        /// out of the statistics.
        /// </summary>
        public void UpdateIncomplete()
        {
            Database.Execute($"UPDATE Play SET IgnoreWinStats = 0 where IgnoreWinStats is NULL");
        }

        /// <summary>
        /// Find returns null when no row has this key. A row whose ID is 0 is treated as not found
        /// as well.
        /// </summary>
        public Game GetGame(int gameID)
        {
            var item = Database.Find<Game>(gameID);
            if (item == null || item.ID == 0)
            {
                return null;
            }
            return item;
        }

        public ScoreSheet GetScoreSheet(int scoresheetID)
        {
            return Database.Find<ScoreSheet>(scoresheetID);
        }

        /// <summary>
        /// Returns null when the play does not exist or its ScoreSheetID matches no score sheet.
        /// </summary>
        public ScoreSheet GetScoreSheetByPlay(int playID)
        {
            var query = "select ss.* from ScoreSheet ss \r\n" +
                        "join Play p on p.ScoreSheetID = ss.ID\r\n" +
                        "where p.ID = ?";
            return Database.FindWithQuery<ScoreSheet>(query, playID);
        }

        /// <summary>
        /// Unlike the Find-based getters, sqlite-net's Get throws when no row has this key instead
        /// of returning null.
        /// </summary>
        public Location GetLocation(int locationID)
        {
            return Database.Get<Location>(locationID);
        }

        public Player GetPlayer(int playerID)
        {
            return Database.Find<Player>(playerID);
        }

        /// <summary>
        /// Matches the name exactly, and SQLite's default text comparison is case-sensitive. If
        /// several players share the name, one of them is returned, in no set order.
        /// </summary>
        public Player GetPlayer(string playerName)
        {
            return Database.FindWithQuery<Player>("select * from Player where Player.Name = ? ", playerName);
        }

        public Role GetRole(int roleID)
        {
            return Database.Find<Role>(roleID);
        }

        public Play GetPlay(int playID)
        {
            return Database.Find<Play>(playID);
        }

        /// <summary>
        /// Covers plays of the game itself and plays that list it in ExpansionPlay. With max() and
        /// no GROUP BY, SQLite takes the other columns from the row holding the latest Date. When
        /// nothing matches, the aggregate still returns one row of NULLs, which maps to a Play with
        /// ID 0, hence the check below.
        /// </summary>
        public Play GetLatestPlay(int gameID)
        {
            var item = Database.FindWithQuery<Play>("select *, max(p.Date) as latest from Play p where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IsActive = 0", gameID, gameID);
            if (item == null || item.ID == 0)
            {
                return null;
            }
            return item;
        }

        public Play GetLatestPlay()
        {
            // Same single-row max() pattern as the overload above, taken across every finished
            // play.
            var item = Database.FindWithQuery<Play>("select *, max(Play.Date) as latest from Play where Play.IsActive = 0");
            if (item == null || item.ID == 0)
            {
                return null;
            }
            return item;
        }

        public Play GetActivePlay()
        {
            // The aggregate returns a single row, so the ORDER BY has nothing to reorder. If there
            // is no active play, the NULL row comes back with ID 0 and is turned into null below.
            var item = Database.FindWithQuery<Play>("select *, max(Play.Date) as latest from Play where IsActive = 1 order by latest desc");
            if (item == null || item.ID == 0)
            {
                return null;
            }
            return item;
        }

        public Tag GetTag(int tagID)
        {
            return Database.Find<Tag>(tagID);
        }

        public Round GetRound(int roundID)
        {
            // Throws through Get when roundID has no row, just as GetLocation does.
            return Database.Get<Round>(roundID);
        }


        /// <summary>
        /// The left join keeps games without plays, giving them PlayCount 0 and their stored
        /// LastPlayDate. Plays whose IgnoreWinStats is 1 or NULL are left out of the join, and
        /// plays where the game appears only as an expansion are not counted here.
        /// </summary>
        public List<Game> GetGames()
        {
            return Database.Query<Game>("select g.*, count(distinct p.ID) as PlayCount, case when max(p.Date) is NULL then g.LastPlayDate else max(p.Date) end as LastPlayDate from Game g\r\n" +
                                "left join Play p on p.GameID = g.ID and p.IgnoreWinStats <> 1\r\n" +
                                "group by g.ID");
        }

        public List<Round> GetRounds()
        {
            return Database.Table<Round>().ToList();
        }

        public List<Round> GetRounds(int scoreSheetID)
        {
            return Database.Table<Round>().Where(r => r.ScoreSheetID == scoreSheetID).ToList();
        }

        /// <summary>
        /// Builds per-game rows in two passes. The first gives play counts, durations, dates and
        /// tag lists for each game's own plays. The second gives durations and dates for games used
        /// as expansions, and those figures are then copied over the matching rows from the first
        /// pass.
        /// </summary>
        public List<Game> GetGamesWithPlayDetails()
        {
            // AverageDuration averages each play's Duration when it is positive, falls back to the
            // game's PlayingTime, and skips plays where both are 0, because avg ignores NULL.
            // Example: durations 30, 0 and 60 with PlayingTime 45 average 30, 45 and 60 to 45.
            // GameTagString and GameTagIDString are comma-separated, which is group_concat's
            // default separator.
            var query = "select g.*,\r\n" +
            "avg(case when play.Duration > 0 THEN play.Duration WHEN g.PlayingTime > 0 THEN g.PlayingTime END) as AverageDuration,\r\n" +
                "count(distinct play.ID) as PlayCount,    \r\n" +
                "case when max(play.Date) is NULL then g.LastPlayDate else max(play.Date) end as LastPlayDate,\r\n" +
                "(select group_concat(Name) from\r\n" +
                "( SELECT Tag.Name\r\n" +
                   "FROM GameTag gt\r\n" +
                   "join Tag on Tag.ID = gt.TagID\r\n" +
                   "join Game on Game.ID = gt.GameID\r\n" +
                   "where Game.ID = g.ID)) as GameTagString,\r\n" +
                "(select group_concat(ID) from\r\n" +
                   "( SELECT Tag.ID\r\n" +
                       "FROM GameTag gt\r\n" +
                       "join Tag on Tag.ID = gt.TagID\r\n" +
                       "join Game on Game.ID = gt.GameID\r\n" +
                       "where Game.ID = g.ID)) as GameTagIDString\r\n" +
             "from Game g \r\n" +
             "left join Play play on play.GameID = g.ID and play.IgnoreWinStats <> 1 group by g.ID";
            var games = Database.Query<Game>(query);
            // Groups by ep.GameID and aliases it as ID, so each row describes an expansion game,
            // measured over the plays that included it. The PlayingTime fallback is looked up for
            // that expansion game.
            query = "select ep.GameID as ID, g.Title, avg(case when p.Duration > 0 THEN p.Duration WHEN (select game.PlayingTime from Game game where game.ID = ep.GameID) > 0 THEN (select game.PlayingTime from Game game where game.ID = ep.GameID) END) as AverageDuration,\r\n" +
                    "case when max(p.Date) is NULL then g.LastPlayDate else max(p.Date) end as LastPlayDate\r\n" +
                    "from Game g\r\n" +
                    "join Play p on p.GameID = g.ID \r\n" +
                    "join ExpansionPlay ep on ep.PlayID = p.ID \r\n" +
                    "where p.IgnoreWinStats <> 1 group by ep.GameID";

            var expGames = Database.Query<Game>(query);

            // For a game that has expansion-play rows, LastPlayDate and AverageDuration are
            // replaced by the expansion-play figures. Its PlayCount and tag strings from the first
            // query stay as they were.
            foreach (var eg in expGames)
            {
                var matchingGame = games.FirstOrDefault(g => g.ID == eg.ID);
                if (matchingGame != null)
                {
                    matchingGame.LastPlayDate = eg.LastPlayDate;
                    matchingGame.AverageDuration = eg.AverageDuration;
                }                
            }


            return games;
        }

        public List<ScoreSheet> GetScoreSheets()
        {
            return Database.Table<ScoreSheet>().ToList();
        }

        /// <summary>
        /// The IDs are joined into the IN list as plain integers, for example [3, 7] gives "in
        /// (3,7)".
        /// </summary>
        public List<ScoreSheet> GetScoreSheets(List<int> gameIDs)
        {
            var games = string.Join(",", gameIDs);
            return Database.Query<ScoreSheet>("select * from ScoreSheet where ScoreSheet.GameID in (" + games + ")");
        }

        public List<ScoreSheet> GetUsedScoreSheets(int gameID)
        {
            // Returns score sheets used by at least one play of the game, or by a play that lists
            // it as an expansion. GROUP BY ScoreSheet.ID keeps each sheet once, however many plays
            // used it.
            var scoresheets = Database.Query<ScoreSheet>("select ScoreSheet.* from ScoreSheet\r\n" +
                                        "join Play on Play.ScoreSheetID = ScoreSheet.ID\r\n" +
                                        "join Game on Game.ID = Play.GameID \r\n" +
                                        "where (Game.ID = ? or Play.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) group by ScoreSheet.ID", gameID, gameID);

            // LoadData runs on every returned sheet before the list goes back to the caller.
            if (!scoresheets.IsNullOrEmpty())
            {
                foreach (var s in scoresheets)
                    s.LoadData();
            }

            return scoresheets;
        }

        public List<Player> GetPlayers()
        {
            return Database.Table<Player>().Where(p => p.IsAnon == false).ToList();
        }

        public List<Player> GetAllPlayers()
        {
            return Database.Table<Player>().ToList();
        }

        public List<Player> GetAnonPlayers()
        {
            return Database.Table<Player>().Where(p => p.IsAnon == true).ToList();
        }

        /// <summary>
        /// Only finished plays (IsActive = 0) are returned. LocationName is NULL when the play has
        /// no matching location, ExpansionPlayCount counts its ExpansionPlay rows, and TagString
        /// joins its tag names with commas. When sorting, plays on the same Date are ordered by
        /// BGGID descending.
        /// </summary>
        public List<Play> GetPlays(bool orderByDate = false)
        {

            var query = "select p.*, l.Name as LocationName,\r\n" +
                                   "(select count() from ExpansionPlay ep where ep.PlayID = p.ID) as ExpansionPlayCount,\r\n" +
                                   "(select group_concat(Name) from\r\n" +
                                   "( SELECT Tag.Name\r\n" +
                                      "FROM PlayTag pt\r\n" +
                                      "join Tag on Tag.ID = pt.TagID\r\n" +
                                      "join Play on Play.ID = pt.PlayID\r\n" +
                                      "where Play.ID = p.ID)) as TagString\r\n" +
                                   "From Play p \r\n" +
                                   "left Join Location l on l.ID = p.LocationID where p.IsActive = 0 ";

            if (orderByDate)
                query += "Order By p.Date Desc, p.BGGID Desc ";

            return Database.Query<Play>(query);
        }

        public List<PlayerScore> GetPlayerScores()
        {
            return Database.Table<PlayerScore>().ToList();
        }

        public List<PlayerScore> GetPlayerScores(Play play)
        {
            return Database.Table<PlayerScore>().Where(p => p.PlayID == play.ID).ToList();
        }

        /// <summary>
        /// Includes scores from plays where the game was only an expansion, ordered by play date,
        /// oldest first. The inner join to Game also drops plays whose GameID matches no game row.
        /// </summary>
        public List<PlayerScore> GetPlayerScores(Game game)
        {
            return Database.Query<PlayerScore>("select ps.* from PlayerScore ps " +
                "join Play p on p.ID = ps.PlayID " +
                "join Game g on g.ID = p.GameID " +
                "where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) " +
                "order by p.Date", game.ID, game.ID);
        }

        /// <summary>
        /// Pieces are appended in a fixed order: the filter joins have to sit before WHERE, and the
        /// FilterCondition fragments start with "and", so they have to follow it. Only gameID is a
        /// bound parameter, passed twice for the two placeholders. Everything else is written into
        /// the text.
        /// </summary>
        public List<Play> GetPlaysByGame(int gameID, List<int> filterTags = null, List<int> filterExpansions = null, List<int> filterPlayerCounts = null, List<int> filterPlays = null, bool orderByDateDesc = false, bool orderByDate = false, DateTime? from = null, DateTime? to = null)
        {
            var query = "select p.*, l.Name as LocationName,\r\n" +
                   "(select count() from ExpansionPlay ep where ep.PlayID = p.ID) as ExpansionPlayCount, \r\n" +
                   "(select group_concat(Name) from\r\n" +
                   "( SELECT Tag.Name\r\n" +
                      "FROM PlayTag pt\r\n" +
                      "join Tag on Tag.ID = pt.TagID\r\n" +
                      "join Play on Play.ID = pt.PlayID\r\n" +
                      "where Play.ID = p.ID)) as TagString\r\n" +
                   "From Play p \r\n" +
                   "left Join Location l on l.ID = p.LocationID ";


            query += FilterJoin(filterTags, filterExpansions);
            query += "WHERE (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IsActive = 0 ";

            // The date range applies only when both bounds are given. One bound on its own is
            // ignored, and between includes both ends.
            if (from != null && to != null)
                query += "and p.Date between '" + ((DateTime)from).ToShortSQL() + "' and '" + ((DateTime)to).ToShortSQL() + "' ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);
            // The PlayTag and ExpansionPlay left joins return one row per matching tag or
            // expansion. Grouping by p.ID folds those rows back into one per play.
            query += "group by p.ID ";

            // orderByDateDesc wins when both flags are set. With neither flag set, no order is
            // requested.
            if (orderByDateDesc)
                query += "Order By p.Date Desc, p.BGGID Desc";
            else if (orderByDate)
                query += "Order By p.Date";

            return Database.Query<Play>(query, gameID, gameID);
        }

        /// <summary>
        /// No tag or expansion joins are added here, so each play appears once without a GROUP BY.
        /// Only the play-ID filter can narrow the list.
        /// </summary>
        public List<Play> GetPlaysByLocation(int locationID, List<int> filterPlays = null)
        {
            var query = "select p.*, l.Name as LocationName,\r\n" +
                                   "(select count() from ExpansionPlay ep where ep.PlayID = p.ID) as ExpansionPlayCount,\r\n" +
                                   "(select group_concat(Name) from\r\n" +
                                   "( SELECT Tag.Name\r\n" +
                                      "FROM PlayTag pt\r\n" +
                                      "join Tag on Tag.ID = pt.TagID\r\n" +
                                      "join Play on Play.ID = pt.PlayID\r\n" +
                                      "where Play.ID = p.ID)) as TagString\r\n" +
                                   "From Play p \r\n" +
                                   "left Join Location l on l.ID = p.LocationID \r\n" +
                                   "WHERE p.LocationID = ? and p.IsActive = 0 ";
            query += FilterCondition(null, null, null, filterPlays);
            query += "Order By p.Date Desc, p.BGGID Desc";

            return Database.Query<Play>(query, locationID);
        }

        /// <summary>
        /// Joining PlayerScore keeps only plays where this player has a score row. The date range
        /// again needs both bounds.
        /// </summary>
        public List<Play> GetPlaysByPlayer(int playerID, List<int> filterPlays = null, DateTime? from = null, DateTime? to = null)
        {
            var query = "select p.*, l.Name as LocationName,\r\n" +
                            "(select count() from ExpansionPlay ep where ep.PlayID = p.ID) as ExpansionPlayCount,\r\n" +
                            "(select group_concat(Name) from\r\n" +
                            "( SELECT Tag.Name\r\n" +
                                "FROM PlayTag pt\r\n" +
                                "join Tag on Tag.ID = pt.TagID\r\n" +
                                "join Play on Play.ID = pt.PlayID\r\n" +
                                "where Play.ID = p.ID)) as TagString\r\n" +
                            "From Play p \r\n" +
                            "left Join Location l on l.ID = p.LocationID \r\n" +
                            "join PlayerScore on PlayerScore.PlayID = p.ID\r\n" +
                            "where PlayerScore.PlayerID = ? and p.IsActive = 0 ";

            if (from != null && to != null)
                query += "and p.Date between '" + ((DateTime)from).ToShortSQL() + "' and '" + ((DateTime)to).ToShortSQL() + "' ";

            query += FilterCondition(null, null, null, filterPlays);
            query += "Order By p.Date Desc, p.BGGID Desc";


            return Database.Query<Play>(query, playerID);
        }

        /// <summary>
        /// Returns a list holding at most the player's earliest finished play of this game. Plays
        /// where the game was only an expansion are not searched.
        /// </summary>
        public List<Play> GetFirstPlayByPlayer(int playerID, int gameID)
        {
            return Database.Query<Play>("SELECT p.* FROM Play p, PlayerScore WHERE PlayerScore.PlayID = p.ID AND PlayerScore.PlayerID = ? AND p.GameID = ? and p.IsActive = 0 ORDER BY p.Date LIMIT 1", playerID, gameID);
        }

        public List<Location> GetLocations()
        {
            // Locations without counted plays still appear, with PlayCount 0 and a NULL
            // LastPlayDate. Plays whose IgnoreWinStats is 1 or NULL are not counted.
            var query = "select l.*, COUNT(DISTINCT play.ID) as PlayCount, MAX(play.Date) as LastPlayDate from Location l left join Play play on play.LocationID = l.ID and play.IgnoreWinStats <> 1 group by l.ID";
            return Database.Query<Location>(query);
        }

        public List<Role> GetRoles()
        {
            return Database.Table<Role>().ToList();
        }

        public List<Role> GetRoles(int gameID)
        {
            return Database.Table<Role>().Where(e => e.GameID == gameID).ToList();
        }

        public List<Tag> GetTags(int gameID)
        {
            return Database.Table<Tag>().Where(t => t.GameID == gameID).ToList();
        }

        public List<Tag> GetTagsForGameGroup(int gameID)
        {
            // Returns the game's own tags plus the tags of every game that shares an ObjectGroup
            // of GroupType 1 with it.
            return Database.Query<Tag>("select t.* from Tag t where (t.GameID = ? or t.GameID in (select og.ObjectID from ObjectGroup og where og.GroupID in (select GroupID From ObjectGroup where ObjectGroup.ObjectID = ? and ObjectGroup.GroupType = 1) and og.GroupType = 1))", gameID, gameID);
        }

        public List<Tag> GetTags()
        {
            return Database.Table<Tag>().ToList();
        }

        public List<Tag> GetTags(Tag.enTagType tagType)
        {
            return Database.Table<Tag>().Where(t => t.TagType == tagType).ToList();
        }

        public List<RoundScore> GetRoundScores()
        {
            return Database.Table<RoundScore>().ToList();
        }

        public List<RoundScore> GetRoundScores(int playerScoreID)
        {
            return Database.Table<RoundScore>().Where(rs => rs.PlayerScoreID == playerScoreID).ToList();
        }

        public List<PlayerScoreRole> GetPlayerScoreRoles()
        {
            return Database.Table<PlayerScoreRole>().ToList();
        }

        public List<PlayerScoreRole> GetPlayerScoreRoles(int playerScoreID)
        {
            return Database.Table<PlayerScoreRole>().Where(rs => rs.PlayerScoreID == playerScoreID).ToList();
        }

        public List<PlayerScoreRole> GetPlayerScoreRoles(Role r)
        {
            return Database.Table<PlayerScoreRole>().Where(rs => rs.RoleID == r.ID).ToList();
        }

        public List<ExpansionPlay> GetExpansionPlays()
        {
            return Database.Table<ExpansionPlay>().ToList();
        }

        public List<ExpansionPlay> GetExpansionPlays(Play play)
        {
            return Database.Table<ExpansionPlay>().Where(ep => ep.PlayID == play.ID).ToList();
        }

        public List<ExpansionPlay> GetExpansionPlays(Game game)
        {
            return Database.Table<ExpansionPlay>().Where(ep => ep.GameID == game.ID).ToList();
        }

        public List<ExpansionPlay> GetExpansionPlaysByBaseGame(Game game, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            var query = "select ep.GameID, ep.PlayID from ExpansionPlay ep\r\n" +
                        "join Play p on p.ID = ep.PlayID ";

            query += FilterJoin(filterTags, null);

            query += "where p.GameID = ? ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            return Database.Query<ExpansionPlay>(query, game.ID);
        }

        public List<PlayTag> GetPlayTags(int playID)
        {
            return Database.Table<PlayTag>().Where(tag => tag.PlayID == playID).ToList();
        }

        public List<PlayTag> GetPlayTags()
        {
            return Database.Table<PlayTag>().ToList();
        }

        public List<PlayTag> GetPlayTagsByTag(int tagID)
        {
            return Database.Table<PlayTag>().Where(tag => tag.TagID == tagID).ToList();
        }

        public List<GameTag> GetGameTags()
        {
            return Database.Table<GameTag>().ToList();
        }

        public List<GameTag> GetGameTags(int gameID)
        {
            return Database.Table<GameTag>().Where(tag => tag.GameID == gameID).ToList();
        }

        public List<GameTag> GetGameTagsByTag(int tagID)
        {
            return Database.Table<GameTag>().Where(tag => tag.TagID == tagID).ToList();
        }

        public List<ObjectGroup> GetObjectGroups()
        {
            return Database.Table<ObjectGroup>().ToList();
        }

        public List<ObjectGroup> GetObjectGroups(int groupId, ObjectGroup.enGroupType type)
        {
            return Database.Table<ObjectGroup>().Where(og => og.GroupID == groupId && og.GroupType == (int)type).ToList();
        }

        /// <summary>
        /// Find with a predicate returns the first matching row, or null when there is none.
        /// </summary>
        public ObjectGroup GetObjectGroup(int groupId, int objectId, ObjectGroup.enGroupType type)
        {
            return Database.Find<ObjectGroup>(p => p.GroupID == groupId && p.ObjectID == objectId && p.GroupType == (int)type);
        }

        public List<ObjectGroup> GetPlayLists()
        {
            // Returns one row per playlist GroupID. ObjectString lists the titles of the group's
            // games separated by commas, and the remaining og columns come from one row of the
            // group.
            return Database.Query<ObjectGroup>("SELECT og.*, group_concat(g.Title) as ObjectString " +
                                         "FROM ObjectGroup og JOIN Game g ON og.ObjectID = g.ID " +
                                         $"WHERE og.GroupType = {(int)ObjectGroup.enGroupType.Playlist} " +
                                         "GROUP BY og.GroupID");
        }

        public List<ObjectGroup> GetPlayerGroups()
        {
            // Same shape as GetPlayLists, with player names in ObjectString.
            return Database.Query<ObjectGroup>("SELECT og.*, group_concat(p.Name) as ObjectString " +
                             "FROM ObjectGroup og JOIN Player p ON og.ObjectID = p.ID " +
                             $"WHERE og.GroupType = {(int)ObjectGroup.enGroupType.PlayerGroup} " +
                             "GROUP BY og.GroupID");
        }

        public List<ObjectGroup> GetExpansionGroup()
        {
            // Returns one representative row per expansion group, without a name list.
            return Database.Query<ObjectGroup>("SELECT og.* " +
                        "FROM ObjectGroup og " +
                        $"WHERE og.GroupType = {(int)ObjectGroup.enGroupType.Expansion} " +
                        "GROUP BY og.GroupID");
        }

        public List<Game> GetExpansions(int gameID)
        {
            // Returns every game in any expansion group that contains gameID, and the game itself
            // is among them. Only ID, Title, Thumbnail and GroupID are filled in. A game that
            // shares more than one group with gameID appears once per group.
            return Database.Query<Game>("SELECT g.ID, g.Title, g.Thumbnail, og.GroupID " +
                                     "FROM ObjectGroup og JOIN Game g ON og.ObjectID = g.ID " +
                                     "WHERE og.GroupID in (SELECT ObjectGroup.GroupID FROM ObjectGroup " +
                                     $"WHERE ObjectGroup.ObjectID = ? and ObjectGroup.GroupType = {(int)ObjectGroup.enGroupType.Expansion}) " +
                                     $"and og.GroupType = {(int)ObjectGroup.enGroupType.Expansion} ", gameID);
        }

        public List<Player> GetPlayersInGroup(int groupId)
        {
            // GroupID is selected from the membership row so each returned Player carries the
            // group it was found in.
            return Database.Query<Player>("SELECT p.*, og.GroupID " +
                                   "FROM ObjectGroup og JOIN Player p ON og.ObjectID = p.ID " +
                                   $"WHERE og.GroupID = ? and og.GroupType = {(int)ObjectGroup.enGroupType.PlayerGroup} ", groupId);
        }

        public List<Game> GetGamesInGroup(int groupId)
        {
            return Database.Query<Game>("SELECT g.*, og.GroupID " +
                                  "FROM ObjectGroup og JOIN Game g ON og.ObjectID = g.ID " +
                                  $"WHERE og.GroupID = ? and og.GroupType = {(int)ObjectGroup.enGroupType.Playlist} ", groupId);
        }

        public List<ObjectGroup> GetGroup(int groupID)
        {
            return Database.Table<ObjectGroup>().Where(g => g.GroupID == groupID).ToList();
        }

        /// <summary>
        /// Lists only this game's memberships in expansion groups, not the other members of those
        /// groups.
        /// </summary>
        public List<ObjectGroup> GetGroupsByGame(int gameID)
        {
            return Database.Table<ObjectGroup>().Where(g => g.ObjectID == gameID && g.GroupType == (int)ObjectGroup.enGroupType.Expansion).ToList();
        }

        /// <summary>
        /// The exact form binds the whole string and matches it against Play.SortedPlayerIDs, so
        /// the caller must pass the same text format that is stored. The other form accepts a sheet
        /// when any listed player scored in a play that used it.
        /// </summary>
        public List<ScoreSheet> GetGroupScoresheets(string sortedPlayerIds, bool exact)
        {
            if (exact)
                return Database.Query<ScoreSheet>("select ss.* from ScoreSheet ss Join Play p on p.ScoreSheetID = ss.ID where p.SortedPlayerIDs = ? group by ss.ID ", sortedPlayerIds);
            else
                return Database.Query<ScoreSheet>("select ss.* from ScoreSheet ss " +
                "Join Play p on p.ScoreSheetID = ss.ID " +
                "Join PlayerScore ps on ps.PlayID = p.ID " +
                "where ps.PlayerID in (" + SafeIdList(sortedPlayerIds) + ") group by ss.ID ");


        }

        public List<ShareMap> GetShareMaps()
        {
            return Database.Table<ShareMap>().ToList();
        }

        /// <summary>
        /// Each usage count is the number of rows referencing the key, and 0 means nothing
        /// references it. count(column) skips NULLs.
        /// </summary>
        public int GetGameUsage(int gameID)
        {
            return Database.ExecuteScalar<int>("SELECT count(GameID) from Play where GameID = ? ", gameID);
        }

        public int GetLocationUsage(int locationID)
        {
            return Database.ExecuteScalar<int>("SELECT count(LocationID) from Play where Play.LocationID = ? ", locationID);
        }

        public int GetRoleUsage(int roleID)
        {
            return Database.ExecuteScalar<int>("SELECT count(RoleID) from PlayerScoreRole where RoleID = ? ", roleID);
        }

        public int GetRoundUsage(int roundID)
        {
            return Database.ExecuteScalar<int>("SELECT count(RoundID) from RoundScore where RoundID = ? ", roundID);
        }
        public int GetScoreSheetUsage(int scoreSheetID)
        {
            return Database.ExecuteScalar<int>("SELECT count(ScoreSheetID) from Play p where p.ScoreSheetID = ? ", scoreSheetID);
        }

        /// <summary>
        /// Aggregates each game's plays between from and to, counting distinct plays, locations and
        /// players, the average duration (same Duration-or-PlayingTime rule as
        /// GetGamesWithPlayDetails), average and top TotalScore rounded to 2 places, and the number
        /// of winning score rows.
        /// </summary>
        public List<Game> GetGamesDetailsList(DateTime from, DateTime to, Base obj = null, List<int> playIDs = null)
        {
            var query = "select game.*, COUNT(DISTINCT play.ID) as PlayCount, COUNT(DISTINCT play.LocationID) as LocationCount, COUNT(DISTINCT ps.PlayerID) as PlayerCount, avg(case when play.Duration > 0 THEN play.Duration WHEN game.PlayingTime > 0 THEN game.PlayingTime END) as AverageDuration, round(avg(ps.TotalScore),2) as AverageScore, round(max(ps.TotalScore),2) as HighScore, count(case when ps.Victory = 1 then 1 end) as WinCount from Game game left join Play play on play.GameID = game.ID and play.IgnoreWinStats <> 1 left join PlayerScore ps on play.ID = ps.PlayID ";

            // Filtering on play.Date in WHERE drops games that have no play in the range, because
            // their left-joined Date is NULL and fails between.
            query += " where play.Date between '" + from.ToShortSQL() + "' and '" + to.ToShortSQL() + "' ";

            // A Player narrows the score rows to that player, so WinCount becomes that player's
            // wins. A Location narrows the plays. Any other Base type adds no filter.
            if (obj is Player player)
                query += $"and ps.PlayerID = {player.ID} ";
            else if (obj is Location loc)
                query += $"and play.LocationID = {loc.ID} ";

            if (!playIDs.IsNullOrEmpty())
            {
                var ids = string.Join(",", playIDs);
                query += "and play.ID in (" + ids + ") ";
            }


            query += "GROUP BY Game.ID";
            // Sorting happens in memory after the query: most plays first, ties broken by title.
            return Database.Query<Game>(query).OrderByDescending(g => g.PlayCount).ThenBy(g => g.Title).ToList();
        }

        /// <summary>
        /// Returns light Play objects with only the selected columns filled, oldest first. It
        /// applies no IsActive or IgnoreWinStats filter. A Game also matches plays that list it as
        /// an expansion, and null or any other type returns every play.
        /// </summary>
        public List<Play> GetPlayDates(Base obj = null)
        {
            var query = "SELECT p.ID, p.Date, p.GameID, p.LocationID, l.Name as LocationName, p.PlayerCount, p.SortedPlayerIDs, p.IgnoreWinStats " +
                       "From Play p " +
                       "left Join Location l on l.ID = p.LocationID ";

            if (obj is Player player)
                query += $"join PlayerScore ps on ps.PlayID = p.ID where ps.PlayerID = {player.ID} ";
            else if (obj is Location loc)
                query += $"where p.LocationID = {loc.ID} ";
            else if (obj is Game game)
                query += $"left join Game g on g.ID = p.GameID where (p.GameID = {game.ID} or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = {game.ID})) ";

            query += "Order By p.Date";
            return Database.Query<Play>(query);
        }

        public int GetTotalGameCount()
        {
            return Database.ExecuteScalar<int>("SELECT count() from Game");
        }

        /// <summary>
        /// Counts plays per location as Count and Label. Plays without a matching location drop out
        /// through the inner join. A Game filter matches only plays whose GameID is that game, not
        /// expansion plays, and the date range is added only when both bounds are set.
        /// </summary>
        public List<GameStat> GetLocations(DateTime? from, DateTime? to, Base obj)
        {
            var objQuery = "SELECT count(LocationID) as Count, Location.Name as Label from Play " +
                           "join Location on Location.ID = Play.LocationID ";

            if (obj is Player player)
            {
                objQuery += $"join PlayerScore ps on ps.PlayID = Play.ID where ps.PlayerID = {player.ID} ";

                if (from != null && to != null)
                    objQuery += "and Play.Date between '" + ((DateTime)from).ToShortSQL() + "' and '" + ((DateTime)to).ToShortSQL() + "' ";
            }
            else if (obj is Game game)
            {
                objQuery += $"where Play.GameID = {game.ID} ";

                if (from != null && to != null)
                    objQuery += "and Play.Date between '" + ((DateTime)from).ToShortSQL() + "' and '" + ((DateTime)to).ToShortSQL() + "' ";
            }
            else if (from != null && to != null)
                objQuery += "where Play.Date between '" + ((DateTime)from).ToShortSQL() + "' and '" + ((DateTime)to).ToShortSQL() + "' ";

            objQuery += "group by Location.ID";

            return Database.Query<GameStat>(objQuery);
        }

        /// <summary>
        /// Counts distinct players with a score in a play inside the range. Only a Location narrows
        /// it, and any other obj is ignored.
        /// </summary>
        public int GetPlayerCount(DateTime from, DateTime to, Base obj)
        {
            string playerCountQuery = "SELECT count(distinct PlayerID) from PlayerScore " +
                "join Play on Play.ID = PlayerScore.PlayID " +
                 "where Play.Date between '" + from.ToShortSQL() + "' and '" + to.ToShortSQL() + "' ";

            if (obj is Location loc)
                playerCountQuery += $"and Play.LocationID = {loc.ID}";

            return Database.ExecuteScalar<int>(playerCountQuery);
        }

        /// <summary>
        /// Counts ExpansionPlay rows for plays in the range. Counting distinct ep.ID stops the
        /// PlayerScore join from counting one expansion row twice.
        /// </summary>
        public int GetExpansionPlayCount(DateTime from, DateTime to, Base obj, List<int> playIDs)
        {
            var query = "SELECT count(distinct ep.ID) from ExpansionPlay ep " +
                                "join Play p on p.ID = ep.PlayID ";

            if (obj is Player player)
            {
                query += $"join PlayerScore ps on ps.PlayID = p.ID where ps.PlayerID = {player.ID} ";
                query += "and p.Date between '" + from.ToShortSQL() + "' and '" + to.ToShortSQL() + "' ";
            }
            else if (obj is Location loc)
            {
                query += $"where p.LocationID = {loc.ID} ";
                query += "and p.Date between '" + from.ToShortSQL() + "' and '" + to.ToShortSQL() + "' ";
            }
            else
                query += "where p.Date between '" + from.ToShortSQL() + "' and '" + to.ToShortSQL() + "' ";

            if (!playIDs.IsNullOrEmpty())
            {
                var ids = string.Join(",", playIDs);
                query += "and p.ID in (" + ids + ") ";
            }
            return Database.ExecuteScalar<int>(query);
        }

        /// <summary>
        /// Builds a player or role statistics table. type picks the grouping column statName, and
        /// isChildStat adds a second level, parentStatName, taken from the other dimension.
        /// combineRoleSets replaces single role names with each score's whole role set. Only the
        /// exact player string is bound as a parameter. gameID and the filter IDs are written into
        /// the text.
        /// </summary>
        public List<PlayerGameStats> GetPlayerStatsTable(enPlayerStats type, bool isChildStat, int gameID, string players, List<int> filterTags = null, List<int> filterExpansions = null, List<int> filterPlayerCounts = null, List<int> filterPlays = null, bool exactPlayers = true, bool combineRoleSets = false)
        {
            string query = "";
            var args = new List<object>();

            if (type == enPlayerStats.ByPlayer)
            {
                query += "select Player.Name as statName, ";
                // When role sets are combined, Role.Name is left without an alias, because the
                // role-set string selected below takes the parentStatName alias instead.
                if (isChildStat && combineRoleSets)
                    query += "Role.Name, ";
                else if (isChildStat)
                    query += "Role.Name as parentStatName, ";
            }
            else if (type == enPlayerStats.ByRole)
            {
                if (combineRoleSets)
                    query += "select Role.Name, ";
                else
                    query += "select Role.Name as statName, ";

                if (isChildStat)
                    query += "Player.Name as parentStatName, ";
            }

            if (combineRoleSets)
            {
                // Joins all of a score's role names in role-ID order with " + ", so a score
                // holding roles with IDs 2 and 5 gets "name2 + name5". Counting distinct
                // PlayerScore.ID keeps PlayCount and WinCount at one per score, even though the
                // role left joins repeat the score once per role.
                query += "count(distinct PlayerScore.ID) as PlayCount, COUNT(distinct case when Victory = 1 THEN PlayerScore.ID END) as WinCount, max(TotalScore) as HighScore, min(TotalScore) as LowScore, avg(TotalScore) as AverageScore, " +
                        "(select group_concat(Name, ' + ') from\r\n" +
                        "(SELECT r.Name            \r\n" +
                            "FROM Role r            \r\n" +
                            "join PlayerScoreRole psr on psr.PlayerScoreID = PlayerScore.ID            \r\n" +
                            "where psr.RoleID = r.ID and psr.PlayerScoreID = PlayerScore.ID order by r.ID)) ";

                if (type == enPlayerStats.ByPlayer)
                    query += "as parentStatName ";
                if (type == enPlayerStats.ByRole)
                    query += "as statName ";
            }
            else
                query += "count(distinct PlayerScore.ID) as PlayCount, COUNT(distinct case when Victory = 1 THEN PlayerScore.ID END) as WinCount, max(TotalScore) as HighScore, min(TotalScore) as LowScore, avg(TotalScore) as AverageScore ";

            query += "from PlayerScore ";

            // Role columns are used by ByRole and by the child level of ByPlayer, so only then are
            // the role tables joined. The left joins keep scores that have no role.
            if (type == enPlayerStats.ByRole ||
                (type == enPlayerStats.ByPlayer && isChildStat))
            {

                query += "left join PlayerScoreRole on PlayerScoreRole.PlayerScoreID = PlayerScore.ID\r\n" +
                        "left join Role on Role.ID = PlayerScoreRole.RoleID ";
            }

            query += "join Player on PlayerScore.PlayerID = Player.ID\r\n" +
                    "join Play p on p.ID = PlayerScore.PlayID ";

            query += FilterJoin(filterTags, filterExpansions);


            query += "where ";
            // A gameID of 0 or less leaves out the game condition and counts every game. The
            // clause ends in "and", so the condition that follows always completes the expression.
            if (gameID > 0)
                query += $"(p.GameID = {gameID} or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = {gameID})) and ";
            
            query += $"p.IgnoreWinStats <> 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            if (!string.IsNullOrEmpty(players))
            {
                // Exact mode keeps only plays whose SortedPlayerIDs equals the given string.
                // Otherwise a score counts when its player is in the list, after SafeIdList has
                // kept only the numeric entries.
                if (exactPlayers)
                {
                    query += "and p.SortedPlayerIDs = ? ";
                    args.Add(players);
                }
                else
                    query += "and PlayerScore.PlayerID in (" + SafeIdList(players) + ") ";
            }
            // Grouping by the aliases relies on SQLite accepting result-column aliases in GROUP
            // BY.
            query += "group by statName";
            if (isChildStat)
                query += ", parentStatName";

            return Database.Query<PlayerGameStats>(query, args.ToArray());
        }

        /// <summary>
        /// Same column and filter layout as GetPlayerStatsTable, but it aggregates
        /// RoundScore.Score, one row per round score, and has no WinCount. Here the game condition
        /// is always present.
        /// </summary>
        public List<PlayerGameStats> GetPlayerGroupRoundStats(enPlayerStats type, bool isChildStat, int gameID, string players, List<int> filterTags = null, List<int> filterExpansions = null, List<int> filterPlayerCounts = null, List<int> filterPlays = null, bool exactPlayers = true, bool combineRoleSets = false)
        {
            string query = "";
            // gameID fills the two placeholders in the WHERE clause. The exact player string is
            // added after it because its placeholder comes later in the text, and placeholders are
            // matched by position.
            var args = new List<object> { gameID, gameID };

            if (type == enPlayerStats.ByPlayer)
            {
                query += "select Player.Name as statName, ";
                if (isChildStat && combineRoleSets)
                    query += "Role.Name, ";
                else if (isChildStat)
                    query += "Role.Name as parentStatName, ";
            }
            else if (type == enPlayerStats.ByRole)
            {
                if (combineRoleSets)
                    query += "select Role.Name, ";
                else
                    query += "select Role.Name as statName, ";

                if (isChildStat)
                    query += "Player.Name as parentStatName, ";
            }

            if (combineRoleSets)
            {
                query += "count(rs.Score) as PlayCount, max(rs.Score) as HighScore, min(rs.Score) as LowScore, avg(rs.Score) as AverageScore, " +
                        "(select group_concat(Name, ' + ') from\r\n" +
                        "(SELECT r.Name            \r\n" +
                            "FROM Role r            \r\n" +
                            "join PlayerScoreRole psr on psr.PlayerScoreID = PlayerScore.ID            \r\n" +
                            "where psr.RoleID = r.ID and psr.PlayerScoreID = PlayerScore.ID order by r.ID)) ";

                if (type == enPlayerStats.ByPlayer)
                    query += "as parentStatName ";
                if (type == enPlayerStats.ByRole)
                    query += "as statName ";

                query += " from RoundScore rs ";
            }
            else
                query += "count(rs.Score) as PlayCount, max(rs.Score) as HighScore, min(rs.Score) as LowScore, avg(rs.Score) as AverageScore from RoundScore rs ";

            query += "join PlayerScore on PlayerScore.ID = rs.PlayerScoreID ";

            if (type == enPlayerStats.ByRole ||
                (type == enPlayerStats.ByPlayer && isChildStat))
            {

                query += "left join PlayerScoreRole on PlayerScoreRole.PlayerScoreID = PlayerScore.ID\r\n" +
                        "left join Role on Role.ID = PlayerScoreRole.RoleID ";
            }

            query += "join Player on PlayerScore.PlayerID = Player.ID\r\n" +
                    "join Play p on p.ID = PlayerScore.PlayID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            if (!string.IsNullOrEmpty(players))
            {
                if (exactPlayers)
                {
                    query += "and p.SortedPlayerIDs = ? ";
                    args.Add(players);
                }
                else
                    query += "and PlayerScore.PlayerID in (" + SafeIdList(players) + ") ";
            }
            query += "group by statName";
            if (isChildStat)
                query += ", parentStatName";

            return Database.Query<PlayerGameStats>(query, args.ToArray());
        }

        /// <summary>
        /// Gives one row per game title and player. count() counts joined rows, so with tag or
        /// expansion filters a score can be counted once per matching tag or expansion row.
        /// </summary>
        public List<PlayerGameStats> GetPlayerGameStats(string players, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays = null, bool exact = true)
        {
            var args = new List<object>();
            var query = $"select Game.Title as statName, Player.Name as parentStatName, count() as PlayCount, COUNT(case when Victory = 1 THEN 1 END) as WinCount, max(TotalScore) as HighScore, min(TotalScore) as LowScore, avg(TotalScore) as AverageScore from PlayerScore " +
                        $"join Player on PlayerScore.PlayerID = Player.ID\r\n" +
                        $"join Play p on p.ID = PlayerScore.PlayID \r\n" +
                        $"join Game on Game.ID = p.GameID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where p.IgnoreWinStats <> 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            if (!string.IsNullOrEmpty(players))
            {
                if (exact)
                {
                    query += "and p.SortedPlayerIDs = ? ";
                    args.Add(players);
                }
                else
                    query += "and PlayerScore.PlayerID in (" + SafeIdList(players) + ") ";
            }
            query += $"group by Game.Title, Player.ID";
            return Database.Query<PlayerGameStats>(query, args.ToArray());
        }

        /// <summary>
        /// Returns one row per total score, or one row per round score when the play's sheet has
        /// RoundScore non-zero and the score has round rows. In that case the round score is
        /// returned as TotalScore, and a round score of 0 or less becomes NULL. Example: rounds of
        /// 10, 0 and 7 give three rows: 10, NULL and 7.
        /// </summary>
        public List<PlayerScore> GetScoresByGame(int gameID, bool winOnly, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            var query = "select ps.ID, ps.PlayID, ps.PlayerID, case when (rs.ID is NULL or ss.RoundScore = 0) then ps.TotalScore else (case when rs.Score > 0 then rs.Score end) end as TotalScore from PlayerScore ps\r\n" +
                        $"left join RoundScore rs on rs.PlayerScoreID = ps.ID\r\n" +
                        $"join Play p on ps.PlayID = p.ID\r\n" +
                        $"join ScoreSheet ss on p.ScoreSheetID = ss.ID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            if (winOnly)
                query += "and ps.Victory = 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            // The GROUP BY key follows the same choice as the CASE, so each score or round score
            // comes out once even when the filter joins repeat it. Rows are ordered by play date.
            query += "group by case when (rs.ID is NULL or ss.RoundScore = 0) then ps.ID else rs.ID end order by p.Date";

            return Database.Query<PlayerScore>(query, gameID, gameID);
        }

        /// <summary>
        /// Writes its results into the given game instead of returning them. Only the tag,
        /// expansion and player-count filters are applied.
        /// </summary>
        public void GetAveragePlayDuration(Game game, List<int> filterTags = null, List<int> filterExpansions = null, List<int> filterPlayerCounts = null)
        {
            var query = "select avg(case when p.Duration > 0 THEN p.Duration WHEN (select game.PlayingTime from Game game where game.ID = ?) > 0 THEN (select game.PlayingTime from Game game where game.ID = ?) END) as AverageDuration,\r\n" +
                                    "case when max(p.Date) is NULL then g.LastPlayDate else max(p.Date) end as LastPlayDate\r\n" +
                                                       "from Play p\r\n" +
                                                       "join Game g on p.GameID = g.ID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts);
            // game.ID is passed four times: twice for the PlayingTime subqueries in the select
            // list, then twice for the WHERE clause, in the order the placeholders appear.
            var stats = Database.FindWithQuery<Game>(query, game.ID, game.ID, game.ID, game.ID);
            // An aggregate without GROUP BY returns one row even when nothing matches. The fields
            // are then copied with whatever values that row holds.
            if (stats != null)
            {
                game.AverageDuration = stats.AverageDuration;
                game.LastPlayDateTime = stats.LastPlayDateTime;
            }
        }

        /// <summary>
        /// The enStatType member name is written into the SQL as the aggregate function, for
        /// example max gives max(TotalScore). With min or max and no GROUP BY, SQLite takes Label
        /// from the row holding that value, so Label is the player who scored it. With avg, Label
        /// comes from an arbitrary row.
        /// </summary>
        public GameStat GetGameStats(int gameID, enStatType type, bool winOnly, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            var query = $"select Player.Name as Label, {type.ToString()}(TotalScore)" +
                       $" as Value from PlayerScore join Player on PlayerScore.PlayerID = Player.ID join Play p on p.ID = PlayerScore.PlayID " +
                                $"join Game on Game.ID = p.GameID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (Game.ID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            if (winOnly)
                query += "and PlayerScore.Victory = 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            return Database.FindWithQuery<GameStat>(query, gameID, gameID);
        }

        public GameStat GetGameRoundStats(int gameID, enStatType type, bool winOnly, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // Labels read "round - player", built with SQLite's || concatenation.
            var query = $"select Round.Name || ' - ' || Player.Name as Label, {type.ToString()}(Score)" +
                        $" as Value from RoundScore " +
                        $"join Round on RoundScore.RoundID = Round.ID " +
                        $"join PlayerScore on PlayerScore.ID = RoundScore.PlayerScoreID " +
                        $"join Player on Player.ID = PlayerScore.PlayerID " +
                        $"join Play p on p.ID = PlayerScore.PlayID " +
                        $"join Game on Game.ID = p.GameID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (Game.ID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            if (winOnly)
                query += " and PlayerScore.Victory = 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            // For min and max, the inner query first finds each round's extreme score and its
            // label, then the outer query picks the extreme across rounds. Example for max: round
            // A best is 12, round B best is 15, so the result is B's label and 15. avg skips the
            // wrapping and averages every round score together.
            if (type != enStatType.avg)
                query = "select Label, " + type.ToString() + "(Value) as Value from(" + query + "group by Round.Name)";

            return Database.FindWithQuery<GameStat>(query, gameID, gameID);
        }

        public List<PlayerGameStats> GetRoundStats(int gameID, bool winOnly, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // Groups by round name, so same-named rounds from different score sheets merge into
            // one row. The ORDER BY uses ss.ID and Round.ID from one row of each group.
            var query = $"select Round.Name as StatName, count() as PlayCount, max(Score) as HighScore, min(Score) as LowScore, avg(Score) as AverageScore from RoundScore " +
                        $"join Round on RoundScore.RoundID = Round.ID " +
                        $"join PlayerScore on RoundScore.PlayerScoreID = PlayerScore.ID " +
                        $"join Play p on p.ID = PlayerScore.PlayID " +
                        $"join ScoreSheet ss on ss.ID == p.ScoreSheetID " +
                        $"join Game on Game.ID = p.GameID ";

            query += FilterJoin(filterTags, filterExpansions);

            query += "where (Game.ID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IgnoreWinStats <> 1 ";

            if (winOnly)
                query += "and PlayerScore.Victory = 1 ";

            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            query += "group by Round.Name order by ss.ID, Round.ID desc";

            return Database.Query<PlayerGameStats>(query, gameID, gameID);
        }

        public GameStat GetCoopStats(int gameID, List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays)
        {
            // Count is the number of matching plays with a non-NULL CoopVictory, and Value is
            // those where it is 1. Only plays whose sheet has IsCoop = 1 and a WinCondition other
            // than 3 are included.
            var query = $"select count(CoopVictory) as Count, COUNT(case when CoopVictory = 1 THEN 1 END) as Value from Play p " +
                                $"join ScoreSheet on p.ScoreSheetID = ScoreSheet.ID " +
                                $"join Game on Game.ID = p.GameID ";

            query += FilterJoin(filterTags, filterExpansions);
            query += "where (Game.ID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and ScoreSheet.IsCoop = 1 and ScoreSheet.WinCondition <> 3 and p.IgnoreWinStats <> 1 ";
            query += FilterCondition(filterTags, filterExpansions, filterPlayerCounts, filterPlays);

            return Database.FindWithQuery<GameStat>(query, gameID, gameID);
        }

        /// <summary>
        /// Adds the left joins under the aliases pt and ep that FilterCondition refers to. Its
        /// output has to go before WHERE. GetExpansionPlaysByBaseGame passes null for expansions
        /// because its FROM clause already uses the alias ep.
        /// </summary>
        private string FilterJoin(List<int> filterTags, List<int> filterExpansions)
        {
            string query = "";

            if (!filterTags.IsNullOrEmpty())
                query += "left join PlayTag pt on pt.PlayID = p.ID ";
            if (!filterExpansions.IsNullOrEmpty())
                query += "left join ExpansionPlay ep on ep.PlayID = p.ID ";

            return query;
        }

        /// <summary>
        /// Every fragment starts with "and", so the caller's WHERE must already hold a condition.
        /// Filter ID 0 stands for "no tag" or "no expansion". Example: tags [0, 5] give "and ( NOT
        /// EXISTS (...) or pt.TagID in (0,5)) ", [0] alone gives "and ( NOT EXISTS (...) )", and
        /// [5] gives "and ( pt.TagID in (5)) ".
        /// </summary>
        private string FilterCondition(List<int> filterTags, List<int> filterExpansions, List<int> filterPlayerCounts, List<int> filterPlays = null)
        {
            string query = "";
            if (!filterTags.IsNullOrEmpty())
            {
                query += $"and (";
                var tagCount = filterTags.Count;
                // The 0 entry adds a NOT EXISTS test and is taken off tagCount, so the IN test is
                // added only when some other ID remains. The parenthesis is closed by whichever of
                // the two pieces comes last.
                if (filterTags.Contains(0))
                {
                    query += $" NOT EXISTS (SELECT pt.ID FROM PlayTag pt WHERE pt.PlayID = p.ID) ";
                    tagCount -= 1;
                    if (tagCount > 0)
                        query += "or";
                    else
                        query += ")";
                }
                if (tagCount > 0)
                {
                    var tagIDs = string.Join(",", filterTags);
                    query += $" pt.TagID in (" + tagIDs + ")) ";
                }
            }


            if (!filterExpansions.IsNullOrEmpty())
            {
                query += $"and (";
                var expCount = filterExpansions.Count;
                // Same layout as the tag filter: 0 matches plays with no expansion, and the other
                // IDs are tested against the left-joined ep.GameID.
                if (filterExpansions.Contains(0))
                {
                    query += $" NOT EXISTS (SELECT ep.ID FROM ExpansionPlay ep WHERE ep.PlayID = p.ID) ";
                    expCount -= 1;
                    if (expCount > 0)
                        query += "or";
                    else
                        query += ")";
                }

                if (expCount > 0)
                {
                    var expIDs = string.Join(",", filterExpansions);
                    query += $" ep.GameID in (" + expIDs + ")) ";
                }
            }

            if (!filterPlayerCounts.IsNullOrEmpty())
            {
                var pcIds = string.Join(",", filterPlayerCounts);
                query += $"and p.PlayerCount in (" + pcIds + ") ";
            }

            // Only null is checked here, so an empty list still adds "p.ID in ()", which SQLite
            // accepts and which matches no play, while null leaves plays unfiltered.
            if (filterPlays != null)
            {
                var ids = string.Join(",", filterPlays);
                query += $"and p.ID in (" + ids + ") ";
            }

            return query;
        }

        /// <summary>
        /// Splits on commas, trims each piece and keeps only the pieces that parse as int, so " 3,
        /// x,12" becomes "3,12". A null or empty input gives an empty string.
        /// </summary>
        private string SafeIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
                return "";

            return string.Join(",", ids.Split(',').Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));
        }

        /// <summary>
        /// Returns Play objects with only PlayerCount filled: one per distinct count among finished
        /// plays of the game or of plays using it as an expansion, smallest first.
        /// </summary>
        public List<Play> GetPlayerCounts(int gameID)
        {
            return Database.Query<Play>("select DISTINCT(p.PlayerCount) as PlayerCount from Play p where (p.GameID = ? or p.ID in (SELECT PlayID from ExpansionPlay exp WHERE exp.GameID = ?)) and p.IsActive = 0 order by p.PlayerCount", gameID, gameID);
        }

        public List<Play> GetPlayerCounts()
        {
            return Database.Query<Play>("select DISTINCT(p.PlayerCount) as PlayerCount from Play p where p.IsActive = 0 order by p.PlayerCount");
        }

        /// <summary>
        /// Returns the largest number of distinct won plays held by any one player, counting only
        /// plays whose IgnoreWinStats is not 1. With no wins there is no row, and the scalar falls
        /// back to 0.
        /// </summary>
        public int MostWins()
        {
            var query = "select count(distinct p.ID) as c from PlayerScore ps\r\n" +
                            $"join Play p on ps.PlayID = p.ID\r\n" +
                            $"where ps.Victory = 1 and p.IgnoreWinStats <> 1 \r\n" +
                            $"group by ps.PlayerID\r\n" +
                            $"order by c desc limit 1";

            return Database.ExecuteScalar<int>(query);
        }

        /// <summary>
        /// Returns the largest number of distinct plays any one player has a score in, with no
        /// IsActive or IgnoreWinStats filter.
        /// </summary>
        public int MostPlays()
        {
            var query = "select count(distinct ps.PlayID) as c from PlayerScore ps\r\n" +
                            $"group by ps.PlayerID\r\n" +
                            $"order by c desc limit 1";

            return Database.ExecuteScalar<int>(query);
        }

        /// <summary>
        /// Sets CoopVictory = 1 on plays of this score sheet where the number of winning score rows
        /// equals PlayerCount. Example: PlayerCount 3 with three winners is set, while two winners
        /// leaves the play unchanged. It never sets the value back to 0.
        /// </summary>
        public void UpdateCoopVictories(int scoreSheetID)
        {
            Database.Execute("UPDATE Play " +
                       "SET CoopVictory = 1 " +
                       "WHERE ID in (SELECT  p.ID " +
                            "FROM Play p " +
                            "INNER JOIN (SELECT  PlayerScore.PlayID " +
                                       "FROM    PlayerScore " +
                                       "WHERE   Victory = 1 ) ps " +
                            "ON p.ID = ps.PlayID and p.ScoreSheetID = ? " +
                       "GROUP   BY PlayID " +
                       "HAVING  COUNT(*) = p.PlayerCount ); ", scoreSheetID);
        }

        /// <summary>
        /// Writes the membership row directly with SQL, so no ObjectGroup object is created or
        /// updated in memory.
        /// </summary>
        public void SaveExpansion(int groupID, int gameID)
        {
            Database.Execute($"INSERT INTO ObjectGroup (GroupID, ObjectID, GroupType) VALUES (?, ?, ?) ", groupID, gameID, (int)ObjectGroup.enGroupType.Expansion);
        }

        public void UpdateGroupID(int gameID, int groupID)
        {
            Database.Execute($"UPDATE Game SET GroupID = ? WHERE Game.ID = ?", groupID, gameID);
        }

        /// <summary>
        /// An ID of 0 marks a new row. Any other ID updates the row with that primary key, and if
        /// no such row exists, sqlite-net's Update changes nothing and inserts nothing.
        /// </summary>
        public void SaveItem(Base item)
        {
            if (item.ID != 0)
                Database.Update(item);
            else
                Database.Insert(item);
        }

        /// <summary>
        /// Updates run before inserts, each in its own transaction when runInTransaction is true.
        /// An item with a negative ID matches neither filter and is not saved. items is enumerated
        /// twice.
        /// </summary>
        public void SaveItems(IEnumerable<Base> items, bool runInTransaction = true)
        {
            Database.UpdateAll(items.Where(i => i.ID > 0), runInTransaction);
            Database.InsertAll(items.Where(i => i.ID == 0), runInTransaction);
        }

        /// <summary>
        /// Inserts every item as given, with no update path.
        /// </summary>
        public void SaveItemsFromBackup(IEnumerable<Base> items)
        {
            Database.InsertAll(items);
        }

        /// <summary>
        /// Runs the delete on a thread-pool thread through the same shared connection.
        /// </summary>
        public async Task DeleteItemAsync(Base item)
        {
            await Task.Run(() => { Database.Delete(item); });
        }

        public void DeleteItem(Base item)
        {
            Database.Delete(item);
        }

        /// <summary>
        /// Selects the grouping column in GetPlayerStatsTable and GetPlayerGroupRoundStats: player
        /// name or role name as statName.
        /// </summary>
        public enum enPlayerStats
        {
            ByPlayer,
            ByRole,
        }

        /// <summary>
        /// These names are written into SQL as SQLite aggregate functions by GetGameStats and
        /// GetGameRoundStats, so they must stay exactly min, max and avg.
        /// </summary>
        public enum enStatType
        {
            min,
            max,
            avg
        }

    }    
}
