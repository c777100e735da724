/*
 * Packages tags, players, locations, games, plays, object groups and achievements into one
 * JSON-serializable object, and later merges such an object back into the local database. Create
 * fills the public lists from collections the caller passes in, loading each game's and play's
 * related data first. Restore runs RestorePlayers, RestoreLocations and RestoreGames, which match
 * each imported item to an existing record or keep it as a new one with ID 0, recording the result
 * in dictionaries keyed by the item's ID in the backup. It then saves the unmatched items and
 * every mapped game, and only afterwards runs RestorePlays and RestoreObjectGroups, which rewrite
 * stored IDs through those dictionaries and so depend on the IDs the saves produced. The count and
 * totalCount fields carry one progress position across all these steps.
 */
using PelveRa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Newtonsoft.Json;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace PelveRa.Data
{
    public class Backup
    {
        /// <summary>
        /// Snapshots of the local database, taken at the start of each Restore method and searched
        /// when matching imported items; HasMap reads the player and location snapshots, so it only
        /// sees what RestorePlayers and RestoreLocations have loaded so far.
        /// </summary>
        private List<Play> currentPlaysList;
        private List<Game> currentGamesList;
        private List<Player> currentPlayersList;
        private List<Location> currentLocationsList;
        private List<ExpansionPlay> currentExpansionPlayList;
        private List<ObjectGroup> currentObjectGroups;
        private List<Tag> currentTagList;
        private List<Player> anonPlayers;
        /// <summary>
        /// Progress position shared by the Restore methods: Restore sets totalCount and resets
        /// count to 0, and each per-type loop keeps incrementing count, so the bar advances across
        /// the whole import instead of restarting per type. Create uses local variables with the
        /// same names instead of these fields.
        /// </summary>
        private int totalCount;
        private int count;

        #region Properties

        public enum enType { Backup, Share}
        public enType Type { get; set; }
        public DateTime BackupDate { get; set; }
        /// <summary>
        /// Getter-only, but Newtonsoft's default serialization still writes it, so a saved backup
        /// records the app version that produced it; it cannot be set when read back, so at run
        /// time it always reports the running app's version.
        /// </summary>
        public String Version { get { return VersionTracking.CurrentVersion; } }

        public List<Tag> Tags { get; set; }
        public List<Player> Players { get; set; }
        public List<Location> Locations { get; set; }
        public List<Game> Games { get; set; }
        public List<Play> Plays { get; set; }
        public List<ObjectGroup> ObjectGroups { get; set; }
        public List<Achievement> Achievements { get; set; }

        /// <summary>
        /// Maps from an item's ID inside the backup to the object that now stands for it locally:
        /// either an existing database record or the imported object with its ID reset to 0,
        /// waiting to be inserted. JsonIgnore keeps these maps out of the serialized backup.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, Player> playerRefs = new Dictionary<int, Player>();
        [JsonIgnore]
        public Dictionary<int, Location> locationRefs = new Dictionary<int, Location>();
        [JsonIgnore]
        public Dictionary<int, Game> gameRefs = new Dictionary<int, Game>();
        /// <summary>
        /// Old-ID maps for roles and tags, both filled by RestoreGames and read by RestorePlays.
        /// </summary>
        public Dictionary<int,Role> roleRefs = new Dictionary<int,Role>();
        public Dictionary<int, Tag> tagRefs = new Dictionary<int, Tag>();
        /// <summary>
        /// Private, so Newtonsoft's default settings do not serialize them; they map old score
        /// sheet and round IDs and are filled only by RestoreGames.
        /// </summary>
        private Dictionary<int, ScoreSheet> scoreSheetRefs = new Dictionary<int, ScoreSheet>();
        private Dictionary<int, Round> roundRefs = new Dictionary<int, Round>();
        /// <summary>
        /// Plays queued for saving by RestorePlays: new plays, plus local plays that gained an
        /// expansion play.
        /// </summary>
        [JsonIgnore]
        public List<Play> playRefs = new List<Play>(); 
        /// <summary>
        /// CurrentShareMaps holds maps assigned before a restore and is what HasMap consults;
        /// NewShareMaps collects one map per imported player or location, recording what it was
        /// matched to.
        /// </summary>
        [JsonIgnore]
        public List<ShareMap> CurrentShareMaps = new List<ShareMap>();
        [JsonIgnore]
        public List<ShareMap> NewShareMaps = new List<ShareMap>();

        #endregion Properties

        #region Create
        /// <summary>
        /// Starts every list empty so Create can append directly. When Newtonsoft deserializes a
        /// backup, a list given as null in the JSON is set to null, which is why the restore code
        /// checks each list before using it.
        /// </summary>
        public Backup()
        {
            BackupDate = DateTime.Now;
            Tags = new List<Tag>();
            Players = new List<Player>();
            Locations = new List<Location>();            
            Games = new List<Game>();
            Plays = new List<Play>();
            ObjectGroups = new List<ObjectGroup>();
            Achievements = new List<Achievement>();
        }

        /// <summary>
        /// Appends the caller's items to whatever the lists already hold, in a fixed order (tags,
        /// players, locations, games, plays, object groups, achievements), reporting progress after
        /// each item added.
        /// </summary>
        public async Task Create(IProgress<string> progress, List<Player> players, List<Location> locations, List<Game> games, List<Play> plays, 
            List<ObjectGroup> objectGroups, List<Tag> tags)
        {
            int count = 0;
            int totalCount = players.Count + locations.Count + games.Count + plays.Count + objectGroups.Count + tags.Count + Achievement.Achievements.Count;

            if (progress != null)
                Progress.StartProgress(progress, "Creating Backup:", totalCount);

            foreach (Tag t in tags)
            {
                // Null tags and image tags are left out of the backup and do not advance the
                // progress count.
                if (t != null && t.TagType != Tag.enTagType.Image)
                {
                    Tags.Add(t);
                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }

            foreach (Player p in players)
            {
                // Add the player
                if (p != null)
                {
                    Players.Add(p);
                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }

            foreach (Location l in locations)
            {
                // Add the locations
                if (l != null)
                {
                    Locations.Add(l);
                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }

            foreach (Game g in games)
            {
                // The game's related data is loaded first so that its ScoreSheets list is
                // populated and each sheet can load its own data before the game is added for
                // serialization.
                await g.LoadDataAsync();
                if (!g.ScoreSheets.IsNullOrEmpty())
                {
                    foreach (ScoreSheet ss in g.ScoreSheets)
                        ss.LoadData();
                }
                    // Add the game
                    Games.Add(g);
                count++;
                if (progress != null)
                    await Progress.UpdateProgress(progress, count);
            }

            foreach (Play p in plays)
            {
                // Plays load their related data before being added, as games do above.
                await p.LoadDataAsync();

                // Add the play
                Plays.Add(p);
                count++;
                if (progress != null)
                    await Progress.UpdateProgress(progress, count);
            }

            foreach (ObjectGroup og in objectGroups)
            {
                // Add the object group
                ObjectGroups.Add(og);
                count++;
                if (progress != null)
                    await Progress.UpdateProgress(progress, count);
            }

            // Achievements come from the static Achievement.Achievements collection rather than
            // from a parameter, so every backup carries that whole in-memory list.
            foreach (Achievement achievement in Achievement.Achievements)
            {
                // Add the achievement
                Achievements.Add(achievement);
                count++;
                if (progress != null)
                    await Progress.UpdateProgress(progress, count);
            }
        }
        #endregion Create

        #region Restore
        /// <summary>
        /// Looks for a saved share map from the imported object's UUID and, if the map's target
        /// UUID names an existing player or location, puts that record in sharemap.ImportTo and
        /// returns true. Returns false for a null object, no maps, an empty UUID, no map from that
        /// UUID, or a target found in neither snapshot. Players are checked before locations.
        /// </summary>
        public bool HasMap(Base importingObject, ShareMap sharemap)
        {
            if (CurrentShareMaps.IsNullOrEmpty() || importingObject == null)
                return false;

            if (!importingObject.UUID.Equals(Guid.Empty) && CurrentShareMaps.Any(sm => !sm.From.Equals(Guid.Empty) && sm.From.Equals(importingObject.UUID)))
            {
                // Any above has confirmed a matching map exists, so First cannot throw; it drops
                // the empty-GUID check, which makes no difference because the importing UUID is
                // known to be non-empty here.
                ShareMap existingMap = CurrentShareMaps.First(sm => sm.From.Equals(importingObject.UUID));

                if (!currentPlayersList.IsNullOrEmpty() && currentPlayersList.Any(p => !p.UUID.Equals(Guid.Empty) && p.UUID.Equals(existingMap.To)))
                {
                    sharemap.ImportTo = currentPlayersList.First(p => p.UUID.Equals(existingMap.To));
                    return true;
                }

                if (!currentLocationsList.IsNullOrEmpty() && currentLocationsList.Any(l => !l.UUID.Equals(Guid.Empty) && l.UUID.Equals(existingMap.To)))
                {
                    sharemap.ImportTo = currentLocationsList.First(l => l.UUID.Equals(existingMap.To));
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Maps each imported player to a local one, trying in order a saved share map, an equal
        /// UUID, then a name equal ignoring case; with no match the imported object itself is kept
        /// with ID 0 so Restore inserts it. For example, an imported player with ID 7 and no UUID,
        /// whose name matches a local player with ID 3 apart from letter case, gives playerRefs[7]
        /// = that local player, and nothing new is inserted. Must run before RestorePlays and
        /// RestoreObjectGroups, which translate player IDs through playerRefs.
        /// </summary>
        public async Task RestorePlayers(IProgress<string> progress = null)
        {
            currentPlayersList = App.Database.GetAllPlayers();
            NewShareMaps = new List<ShareMap>();

            playerRefs = new Dictionary<int, Player>();
            if (!Players.IsNullOrEmpty())
            {
                foreach (Player p in Players)
                {
                    int oldPlayerID = p.ID;
                    // The ID is cleared even when a match is found; the cleared object is only
                    // used when nothing matches, and then ID 0 marks it for insertion in Restore.
                    p.ID = 0;
                    Player newPlayer = p;

                    // JSONID keeps the player's ID as it was in the backup.
                    ShareMap sharemap = new ShareMap() { ImportFrom = p, JSONID = oldPlayerID };

                    if (!HasMap(p, sharemap))
                    {
                        if (!p.UUID.Equals(Guid.Empty) && currentPlayersList.Any(cp => cp.UUID.Equals(p.UUID)))
                        {
                            newPlayer = currentPlayersList.First(cp => cp.UUID.Equals(p.UUID));
                            sharemap.ImportTo = newPlayer;
                        }
                        else
                        {
                            if (currentPlayersList.Any(cp => cp.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                newPlayer = currentPlayersList.First(cp => cp.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                                sharemap.ImportTo = newPlayer;
                            }
                        }
                    }
                    else
                    {
                        // A saved map takes precedence over UUID and name matching, and the map is
                        // flagged IsSavedMatched.
                        newPlayer = sharemap.ImportTo as Player;
                        sharemap.IsSavedMatched = true;
                    }

                    if (NewShareMaps == null)
                        NewShareMaps = new List<ShareMap>();

                    NewShareMaps.Add(sharemap);

                    // Players whose backup ID is 0 or less get no entry, so scores pointing at
                    // them keep their old PlayerID; a repeated positive ID makes Dictionary.Add
                    // throw ArgumentException and stops the restore.
                    if (oldPlayerID > 0)
                        playerRefs.Add(oldPlayerID, newPlayer);

                    // Advances the shared counter reset by Restore; called on its own, it
                    // continues from whatever count already holds.
                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }
        }

        /// <summary>
        /// Same matching as RestorePlayers (saved share map, UUID, then name ignoring case),
        /// applied to locations and recorded in locationRefs for RestorePlays.
        /// </summary>
        public async Task RestoreLocations(IProgress<string> progress = null)
        {
            currentLocationsList = App.Database.GetLocations();
            // A fresh list replaces the one RestorePlayers built, so after both run NewShareMaps
            // holds only the location maps.
            NewShareMaps = new List<ShareMap>();

            locationRefs = new Dictionary<int, Location>();
            if (!Locations.IsNullOrEmpty())
            {
                foreach (Location l in Locations)
                {
                    // Holds the location's ID from the backup.
                    int oldPlayerID = l.ID;
                    l.ID = 0;
                    Location newLocation = l;

                    ShareMap sharemap = new ShareMap() { ImportFrom = l, JSONID = oldPlayerID };
                    if (!HasMap(l, sharemap))
                    {
                        if (!l.UUID.Equals(Guid.Empty) && currentLocationsList.Any(cl => cl.UUID.Equals(l.UUID)))
                        {
                            newLocation = currentLocationsList.First(cp => cp.UUID.Equals(l.UUID));
                            sharemap.ImportTo = newLocation;
                        }
                        else
                        {
                            if (currentLocationsList.Any(cl => cl.Name.Equals(l.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                newLocation = currentLocationsList.First(cl => cl.Name.Equals(l.Name, StringComparison.OrdinalIgnoreCase));
                                sharemap.ImportTo = newLocation;
                            }
                        }
                    }
                    else
                    {
                        newLocation = sharemap.ImportTo as Location;
                        sharemap.IsSavedMatched = true;
                    }

                    if (NewShareMaps == null)
                        NewShareMaps = new List<ShareMap>();

                    NewShareMaps.Add(sharemap);

                    if (oldPlayerID > 0)
                        locationRefs.Add(oldPlayerID, newLocation);

                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }
        }
        /// <summary>
        /// Rebuilds the tag, game, role, score sheet and round maps from scratch. Top-level tags
        /// are matched by name against local game tags, and games by BGG ID or title. When a game
        /// matches a local one, its roles, per-game tags and score sheets are merged into that
        /// local game by name or IsSuitable; when it does not, its children keep their imported
        /// objects with IDs cleared. Nothing is written here: Restore saves unmatched entries and
        /// every game afterwards.
        /// </summary>
        public async Task RestoreGames(IProgress<string> progress = null)
        {
            currentGamesList = App.Database.GetGames();
            currentTagList = App.Database.GetTags(Tag.enTagType.Game);

            gameRefs = new Dictionary<int, Game>();
            roleRefs = new Dictionary<int, Role>();
            tagRefs = new Dictionary<int, Tag>();
            scoreSheetRefs = new Dictionary<int, ScoreSheet>();
            roundRefs = new Dictionary<int, Round>();

            if (!Tags.IsNullOrEmpty())
            {
                foreach (Tag tag in Tags)
                {
                    int oldTagID = tag.ID;
                    tag.ID = 0;
                    Tag newTag = tag;

                    // Only the local game-type tags loaded above are candidates; a name match
                    // reuses the local tag, otherwise the imported tag is kept with ID 0 and
                    // inserted by Restore. A repeated backup tag ID makes Add throw.
                    if (currentTagList.Any(t => t.Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase)))
                        newTag = currentTagList.First(t => t.Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase));

                    if (oldTagID > 0)
                        tagRefs.Add(oldTagID, newTag);

                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }

            if (!Games.IsNullOrEmpty())
            {
                foreach (Game game in Games)
                {
                    int oldGameID = game.ID;
                    Game newGame = game;
                    game.ID = 0;

                    // && binds tighter than ||, so this reads as (both BGG IDs positive and equal)
                    // or (titles equal ignoring case); the First below applies the same two tests,
                    // so it cannot throw once Any has succeeded.
                    if (game.BGGID > 0 && currentGamesList.Any(g => g.BGGID > 0 && g.BGGID == game.BGGID) ||
                        currentGamesList.Any(g => g.Title.Equals(game.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        newGame = currentGamesList.First(g => g.BGGID > 0 && g.BGGID == game.BGGID ||
                            g.Title.Equals(game.Title, StringComparison.OrdinalIgnoreCase));
                        // The matched local game loads its related data, including score sheets
                        // and their data, so the merges below compare against what is already
                        // stored.
                        await newGame.LoadDataAsync();
                        if (!newGame.ScoreSheets.IsNullOrEmpty())
                        {
                            foreach (ScoreSheet ss in newGame.ScoreSheets)
                                ss.LoadData();
                        }
                    }

                    if (oldGameID > 0)
                        gameRefs.Add(oldGameID, newGame);

                    if (!game.Roles.IsNullOrEmpty())
                    {
                        foreach (Role role in game.Roles)
                        {
                            int oldID = role.ID;
                            Role rm = role;
                            role.ID = 0;
                            // An ID of 0 means no local game matched, since the imported game's ID
                            // was cleared above; the role stays on the imported game and goes into
                            // roleRefs for Restore to save, even when its own old ID is 0 or less.
                            if (newGame.ID == 0)
                            {
                                if (!roleRefs.ContainsKey(oldID))
                                    roleRefs.Add(oldID, role);
                            }
                            else
                            {
                                if (newGame.Roles == null)
                                    newGame.Roles = new List<Role>();

                                // A role on the local game with the same name, ignoring case, is
                                // reused; otherwise the imported role, ID already cleared, is
                                // appended to that game's Roles.
                                if (newGame.Roles.Any(r => r.Name.Equals(role.Name, StringComparison.OrdinalIgnoreCase)))
                                    rm = newGame.Roles.First(r => r.Name.Equals(role.Name, StringComparison.OrdinalIgnoreCase));
                                else
                                    newGame.Roles.Add(role);

                                if (oldID > 0)
                                {
                                    // ContainsKey keeps the first mapping when two roles share an
                                    // old ID, instead of throwing.
                                    if (!roleRefs.ContainsKey(oldID))
                                        roleRefs.Add(oldID, rm);
                                }
                            }
                        }
                    }

                    // Game-level tag IDs from the backup are turned into the objects held in
                    // tagRefs; IDs with no entry are dropped.
                    if (!game.GameTagIDs.IsNullOrEmpty())
                    {
                        game.GameTags = new List<Tag>();
                        foreach (int id in game.GameTagIDs)
                        {
                            if (tagRefs.TryGetValue(id, out Tag gameTag))
                                game.GameTags.Add(gameTag);
                        }
                    }

                    if (!game.Tags.IsNullOrEmpty())
                    {
                        foreach (Tag gt in game.Tags)
                        {
                            int oldID = gt.ID;
                            Tag tagMain = gt;

                            // Per-game tags are retyped as play tags and share tagRefs with the
                            // top-level tags, so an old ID already present keeps its earlier
                            // mapping.
                            gt.TagType = Tag.enTagType.Play;
                            gt.ID = 0;
                            if (newGame.ID == 0)
                            {
                                if (!tagRefs.ContainsKey(oldID))
                                    tagRefs.Add(oldID, tagMain);
                            }
                            else
                            {
                                if (newGame.Tags == null)
                                    newGame.Tags = new List<Tag>();

                                if (newGame.Tags.Any(r => r.Name.Equals(gt.Name, StringComparison.OrdinalIgnoreCase)))
                                    tagMain = newGame.Tags.First(r => r.Name.Equals(gt.Name, StringComparison.OrdinalIgnoreCase));
                                else
                                    newGame.Tags.Add(tagMain);

                                if (oldID > 0)
                                {
                                    if (!tagRefs.ContainsKey(oldID))
                                        tagRefs.Add(oldID, tagMain);
                                }
                            }
                        }
                    }

                    if (!game.ScoreSheets.IsNullOrEmpty())
                    {
                        foreach (ScoreSheet scoreSheet in game.ScoreSheets)
                        {
                            int oldSSID = scoreSheet.ID;
                            ScoreSheet scorebook = scoreSheet;
                            scoreSheet.ID = 0;

                            // For a new game every round is recorded under its backup ID before
                            // that ID is cleared, and the sheet is recorded under its old ID.
                            // Round IDs are not checked for repeats, so a duplicate makes Add
                            // throw.
                            if (newGame.ID == 0)
                            {
                                if (!scoreSheet.Rounds.IsNullOrEmpty())
                                {
                                    foreach (Round round in scoreSheet.Rounds)
                                    {
                                        // RestorePlays reads each round's ID through roundRefs
                                        // after Restore has saved the games, so it sees the ID
                                        // that save leaves on this same object, not the 0 set
                                        // here.
                                        roundRefs.Add(round.ID, round);
                                        round.ID = 0;
                                    }
                                }

                                if (oldSSID > 0)
                                    scoreSheetRefs.Add(oldSSID, scoreSheet);
                            }
                            else
                            {
                                if (newGame.ScoreSheets == null)
                                    newGame.ScoreSheets = new List<ScoreSheet>();

                                // IsSuitable picks an existing local sheet to merge into. Its
                                // rounds are matched by name ignoring case: a matching round takes
                                // the imported colour only if it has none, and becomes the target
                                // for that old round ID; imported rounds with no name match are
                                // left out of roundRefs.
                                if (newGame.ScoreSheets.Any(ss => ss.IsSuitable(scoreSheet)))
                                {
                                    scorebook = newGame.ScoreSheets.First(ss => ss.IsSuitable(scoreSheet));

                                    if (!scoreSheet.Rounds.IsNullOrEmpty())
                                    {
                                        foreach (Round round in scoreSheet.Rounds)
                                        {
                                            if (scorebook.Rounds.Any(r => r.Name.Equals(round.Name, StringComparison.OrdinalIgnoreCase)))
                                            {
                                                Round matchRound = scorebook.Rounds.First(r => r.Name.Equals(round.Name, StringComparison.OrdinalIgnoreCase));

                                                if (!matchRound.HasColour && round.HasColour)
                                                    matchRound.Colour = round.Colour;

                                                roundRefs.Add(round.ID, matchRound);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No suitable sheet exists, so the imported one, ID already
                                    // cleared, joins the local game, and its rounds are mapped and
                                    // cleared as for a new game.
                                    newGame.ScoreSheets.Add(scorebook);

                                    if (!scorebook.Rounds.IsNullOrEmpty())
                                    {
                                        foreach (Round round in scorebook.Rounds)
                                        {
                                            roundRefs.Add(round.ID, round);
                                            round.ID = 0;
                                        }
                                    }
                                }

                                if (oldSSID > 0)
                                    scoreSheetRefs.Add(oldSSID, scorebook);
                            }
                        }
                    }

                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }
        }
        
        /// <summary>
        /// Rewrites each imported play's references through the maps from the earlier steps, then
        /// decides whether it duplicates a local play. A positive BGG play ID is matched on BGG ID
        /// alone; otherwise candidates need the same game and exact date-time and must then compare
        /// equal through Play.Equals. Unmatched plays and local plays that gained an expansion play
        /// are saved in one transaction, and the return value lists only the plays that were new.
        /// Must run after Restore has saved players, games and rounds, because IDs are copied from
        /// those objects.
        /// </summary>
        public async Task<List<Play>> RestorePlays(IProgress<string> progress = null)
        {
            currentPlaysList = App.Database.GetPlays(false);
            currentExpansionPlayList = App.Database.GetExpansionPlays();

            playRefs = new List<Play>();
            
            if (!Plays.IsNullOrEmpty())
            {
                foreach (Play play in Plays)
                {
                    Play newPlay = play;
                    play.ID = 0;

                    // Load new data
                    if (locationRefs.TryGetValue(play.LocationID, out Location newLocation))
                        play.Location = newLocation;

                    if (gameRefs.TryGetValue(play.GameID, out Game newGame))
                        play.Game = newGame;

                    if (scoreSheetRefs.TryGetValue(play.ScoreSheetID, out ScoreSheet newScorebook))
                        play.ScoreSheet = newScorebook;

                    // Set new tag IDs
                    if (!play.TagIDs.IsNullOrEmpty())
                    {
                        play.Tags = new List<Tag>();

                        foreach (int id in play.TagIDs)
                        {
                            if (tagRefs.TryGetValue(id, out Tag playTag))
                            {
                                if (!play.Tags.Any(t => playTag.Name.Equals(t.Name)))
                                    play.Tags.Add(playTag);
                            }
                        }
                    }

                    if (!play.PlayerScores.IsNullOrEmpty())
                    {
                        foreach (PlayerScore ps in play.PlayerScores)
                        {
                            ps.ID = 0;
                            if (playerRefs.TryGetValue(ps.PlayerID, out Player p))
                            {
                                ps.Player = p;
                                // Takes the local player's ID as it stands now, which for a newly
                                // inserted player is the ID assigned when Restore saved it.
                                ps.PlayerID = p.ID;
                            }

                            if (!ps.RoleIDs.IsNullOrEmpty())
                            {
                                ps.Roles = new List<Role>();

                                foreach (int id in ps.RoleIDs)
                                {
                                    if (roleRefs.TryGetValue(id, out Role role))
                                    {
                                        // Tags and roles are deduplicated by exact, case-sensitive
                                        // name, so two backup IDs that map to same-named objects
                                        // yield a single entry.
                                        if (!ps.Roles.Any(r => role.Name.Equals(r.Name)))
                                            ps.Roles.Add(role);
                                    }
                                }
                            }

                            if (!ps.RoundScores.IsNullOrEmpty())
                            {
                                foreach (RoundScore rs in ps.RoundScores)
                                {
                                    // Round scores whose round was not mapped keep their old
                                    // RoundID.
                                    if (roundRefs.TryGetValue(rs.RoundID, out Round roundScore))
                                        rs.RoundID = roundScore.ID;

                                    rs.ID = 0;
                                }
                            }
                        }
                    }

                    play.SetSortedPlayerIDs();

                    // Match by BGG Play ID if possible
                    if (play.BGGID > 0)
                    {
                        if (currentPlaysList.Any(p => p.BGGID == play.BGGID))
                        {
                            newPlay = currentPlaysList.First(p => p.BGGID == play.BGGID);
                        }
                    }
                    // Match by game and date
                    else
                    {
                        List<Play> potentialMatches = new List<Play>();
                        // play.GameID is already the local game's ID, set with play.Game above.
                        potentialMatches = currentPlaysList.Where(p => p.GameID == play.GameID && DateTime.Equals(p.DateTime, play.DateTime)).ToList();
                        // Candidates load their data, and they and the imported play get detailed
                        // player strings built in one call, so both sides have those strings
                        // before Equals is called.
                        foreach (Play p in potentialMatches)
                            await p.LoadDataAsync();

                        play.SetStartPlayer(false);

                        List<Play> playToCheck = new List<Play>() { play };
                        playToCheck.AddRange(potentialMatches);
                        Play.CreateDetailedPlayerStrings(playToCheck, false);

                        // newPlay still refers to the imported play here, so it is compared with
                        // each candidate, and the first equal candidate replaces it.
                        if (potentialMatches.Any(p => p.Equals(newPlay, true)))
                        {
                            newPlay = potentialMatches.First(p => p.Equals(newPlay, true));
                        }
                    }

                    // An ID of 0 or less means no local play matched, so the imported play is
                    // queued for insertion.
                    if (newPlay.ID <= 0)
                        playRefs.Add(newPlay);

                    if (!play.ExpansionPlays.IsNullOrEmpty())
                    {
                        foreach (ExpansionPlay ep in play.ExpansionPlays)
                        {
                            if (gameRefs.TryGetValue(ep.GameID, out Game expansionGame))
                                ep.GameID = expansionGame.ID;

                            // An existing expansion play counts as the same when the BGG IDs
                            // match, or when the play matched a local one and the expansion is for
                            // the same game on that play; its ID is then reused.
                            if (currentExpansionPlayList.Any(e => (ep.BGGID > 0 && e.BGGID == ep.BGGID) || (newPlay.ID > 0 && ep.GameID == e.GameID && e.PlayID == newPlay.ID)))
                            {
                                ep.ID = currentExpansionPlayList.First(e => ep.BGGID > 0 && e.BGGID == ep.BGGID 
                                    || (newPlay.ID > 0 && ep.GameID == e.GameID && e.PlayID == newPlay.ID)).ID;
                            }
                            else
                            {
                                // For a new play this copies an ID of 0; a matched local play is
                                // queued again so it is saved along with the new expansion.
                                ep.ID = 0;
                                ep.PlayID = newPlay.ID;

                                if (newPlay.ID > 0)
                                    playRefs.Add(newPlay);
                            }

                        }
                    }

                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
            }

            List<Play> playsToAdd = new List<Play>();
            if (!playRefs.IsNullOrEmpty())
            {
                Play.CreateDetailedPlayerStrings(playRefs, false);
                // Taken before the save, while new plays still have ID 0, so the returned list
                // holds the plays that were inserted and not the updated local ones.
                playsToAdd = playRefs.Where(p => p.ID == 0).ToList();

                DatabaseBase.Database.RunInTransaction(() =>
                {
                    foreach (Play play in playRefs)
                        play.Save(true, false);
                });
            }

            return playsToAdd;
        }
        /// <summary>
        /// Translates each imported object group's IDs through gameRefs or playerRefs, then inserts
        /// those not already present locally. Board game groups need both GroupID and ObjectID
        /// mapped, player groups only ObjectID; groups of other types keep their IDs as imported. A
        /// group whose IDs cannot be mapped is skipped and does not advance the progress count.
        /// </summary>
        public async Task RestoreObjectGroups(IProgress<string> progress = null)
        {
            currentObjectGroups = App.Database.GetObjectGroups();

            if (!ObjectGroups.IsNullOrEmpty())
            {
                foreach (ObjectGroup og in ObjectGroups)
                {
                    if (og.GroupTypeEnum == ObjectGroup.enGroupType.BoardGame)
                    {
                        if (!gameRefs.TryGetValue(og.GroupID, out Game newGroupGame))
                            continue;
                        og.GroupID = newGroupGame.ID;
                        if (!gameRefs.TryGetValue(og.ObjectID, out Game newObjectGame))
                            continue;
                        og.ObjectID = newObjectGame.ID;
                    }
                    else if (og.GroupTypeEnum == ObjectGroup.enGroupType.Player)
                    {
                        if (!playerRefs.TryGetValue(og.ObjectID, out Player newObject))
                            continue;
                        og.ObjectID = newObject.ID;
                    }
                    // A group counts as existing when a local one has the same GroupID and
                    // ObjectID; those keep their imported ID and are not saved, since only groups
                    // with ID 0 reach SaveItems.
                    if (!currentObjectGroups.Any(o => o.GroupID == og.GroupID && o.ObjectID == og.ObjectID))
                        og.ID = 0;

                    count++;
                    if (progress != null)
                        await Progress.UpdateProgress(progress, count);
                }
                App.Database.SaveItems(ObjectGroups.Where(og => og.ID == 0), true);
            }
        }

        /// <summary>
        /// Runs the import in the order the maps require: players, locations and games are matched
        /// first, new ones are saved, then plays and object groups are rewritten using the IDs that
        /// saving produced, and finally achievements are checked. The progress total covers every
        /// imported list except achievements, which are not restored here.
        /// </summary>
        public async Task Restore(IProgress<string> progress)
        {
            anonPlayers = App.Database.GetAnonPlayers();

            totalCount = 0;
            if (Players != null)
                totalCount += Players.Count;
            if (Locations != null)
                totalCount += Locations.Count;
            if (Games != null)
                totalCount += Games.Count;
            if (Plays != null)
                totalCount += Plays.Count;
            if (ObjectGroups != null)
                totalCount += ObjectGroups.Count;
            if (Tags != null)
                totalCount += Tags.Count;

            count = 0;
            if (progress != null)
                Progress.StartProgress(progress, "Importing Backup:", totalCount);

            await RestorePlayers(progress);
            await RestoreLocations(progress);
            await RestoreGames(progress);

            // Only entries with ID 0, the imported objects that found no local match, are
            // inserted; every game in gameRefs is saved, including local games that had imported
            // roles, tags or score sheets merged into them.
            DatabaseBase.Database.RunInTransaction(() => 
            {
                App.Database.SaveItems(locationRefs.Values.Where(l => l.ID == 0), false);
                App.Database.SaveItems(playerRefs.Values.Where(p => p.ID == 0), false);
                App.Database.SaveItems(tagRefs.Values.Where(t => t.ID == 0), false);
                App.Database.SaveItems(roleRefs.Values.Where(r => r.ID == 0), false);

                foreach (Game game in gameRefs.Values)
                    game.Save(null, false);
            });

            // Must follow the save above, because RestorePlays copies player, game and round IDs
            // from the saved objects.
            await RestorePlays(progress);

            await RestoreObjectGroups(progress);

            Achievement.Check(false);
        }
        #endregion Restore
    }
}
