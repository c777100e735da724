/*
 * Imports a ScorePal Realm database into the app's own store and merges it with the players,
 * locations, games, groups and plays already saved. Import first loads the current records into
 * the static lists and clears their IsDirty flags. It then reads the Realm file in a fixed order:
 * players, player groups, locations, games with their score sheets and rounds, and finally plays.
 * Each pass records imported objects in dictionaries keyed by the ScorePal object Id, and later
 * passes resolve references through them, so the order of the passes matters. Players, locations
 * and games are saved in one transaction before plays are built, plays are saved in a second
 * transaction, and an alert reports the counts.
 */
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using PelveRa;
using PelveRa.Data;

namespace PelveRa.ScorePal
{
    static internal class ScorePal
    {
        /// <summary>
        /// Snapshots of the app's existing records, shared across the passes of Import and replaced
        /// at the start of every call, so they never carry data from an earlier import.
        /// </summary>
        static List<Game> currentGamesList = new List<Game>();
        static List<Player> currentPlayersList = new List<Player>();
        static List<ExpansionPlay> currentExpansionPlayList = new List<ExpansionPlay>();
        static List<Location> currentLocationsList = new List<Location>();
        static List<Play> currentPlaysList = new List<Play>();
        static List<ObjectGroup> currentPlayerGroupList = new List<ObjectGroup>();

        /// <summary>
        /// Reads the Realm file at path and reports progress through progress. Only a Realm
        /// permission error is caught and shown to the user; any other exception propagates to the
        /// caller.
        /// </summary>
        public static async Task Import(IProgress<string> progress, string path)
        {
            try
            {
                // The schema version is set on the configuration before GetInstanceAsync opens the
                // file with it.
                RealmConfiguration RealmSetup = new RealmConfiguration(path);
                RealmSetup.SchemaVersion = 14;
                currentPlaysList = App.Database.GetPlays(false);
                // Clearing IsDirty on every loaded record means a flag set later can only come
                // from this import, which is what the updated-games count relies on.
                currentPlaysList.ForEach(i => i.IsDirty = false);
                currentGamesList = App.Database.GetGames();
                currentGamesList.ForEach(i => i.IsDirty = false);
                currentPlayersList = App.Database.GetAllPlayers();
                currentPlayersList.ForEach(i => i.IsDirty = false);
                currentLocationsList = App.Database.GetLocations();
                currentLocationsList.ForEach(i => i.IsDirty = false);
                currentExpansionPlayList = App.Database.GetExpansionPlays();
                currentExpansionPlayList.ForEach(i => i.IsDirty = false);
                currentPlayerGroupList = App.Database.GetPlayerGroups();
                currentPlayerGroupList.ForEach(i => i.IsDirty = false);

                // This list is extended while players are read, and later a play's anonymous
                // participants are mapped onto its entries by position.
                var anonPlayers = App.Database.GetAnonPlayers();

                // Each of these maps is keyed by the ScorePal Id, not by the app's own ID, because
                // ScorePal plays, groups and rounds refer to each other by those Ids.
                Dictionary<long, Player> playerRefs = new Dictionary<long, Player>();
                Dictionary<long, Location> locationRefs = new Dictionary<long, Location>();
                Dictionary<long, Game> gameRefs = new Dictionary<long, Game>();
                Dictionary<long, Round> roundRefs = new Dictionary<long, Round>();
                Dictionary<long, ScoreSheet> scoresheetRefs = new Dictionary<long, ScoreSheet>();
                List<Play> playRefs = new List<Play>();
                int total = 0;
                int count = 0;
                int newPlayers = 0;
                int newLocations = 0;
                List<Game> newGames = new List<Game>();
                int newPlays = 0;
                int updatedGames = 0;

                using (var realm = await Realm.GetInstanceAsync(RealmSetup))
                {
                    var players = realm.All<PlayerRealm>();
                    var allGames = realm.All<GameRealm>();
                    var allLocations = realm.All<LocationRealm>();
                    var allPlays = realm.All<PlayRealm>();
                    var allGroups = realm.All<PlayerGroupRealm>();

                    // The progress total is the sum of all five collections. It is reused
                    // unchanged when progress restarts before the plays pass.
                    total = players.Count() + allGames.Count() + allLocations.Count() + allPlays.Count() + allGroups.Count();

                    Data.Progress.StartProgress(progress, "Importing ScorePal Data:", total);

                    if (!players.IsNullOrEmpty())
                    {
                        foreach (var player in players)
                        {
                            Player newPlayer = new Player();
                            // An existing player is matched by name, ignoring case, and its fields
                            // are overwritten. With no match, a new unsaved Player with ID 0 is
                            // filled in instead.
                            if (currentPlayersList.Any(p => p.Name.Equals(player.Name, StringComparison.OrdinalIgnoreCase)))
                                newPlayer = currentPlayersList.First(p => p.Name.Equals(player.Name, StringComparison.OrdinalIgnoreCase));
                            newPlayer.BGGID = (int)player.BggID;
                            newPlayer.BGGUsername = player.BggUsername;
                            newPlayer.Name = player.Name;
                            // A player is treated as anonymous when its AnonymousIndex is above
                            // zero.
                            newPlayer.IsAnon = player.AnonymousIndex > 0;
                            // Only players with a positive Id are registered. Others are still
                            // walked for progress, but no group or play can reach them.
                            if (player.Id > 0)
                            {
                                playerRefs.Add(player.Id, newPlayer);

                                if (newPlayer.IsAnon)
                                {
                                    // Anonymous players are renamed in sequence from the current
                                    // list size. For example, with two anonymous players already
                                    // stored, the next one becomes "Anon 3" and is appended as the
                                    // third entry.
                                    newPlayer.Name = "Anon " + (anonPlayers.Count + 1);
                                    anonPlayers.Add(newPlayer);
                                }
                            }
                            await Data.Progress.UpdateProgress(progress, ++count);
                        }
                    }

                    if (!allGroups.IsNullOrEmpty())
                    {
                        foreach (ObjectGroup group in currentPlayerGroupList)
                        {
                            // Existing groups are loaded before any imported group is compared
                            // against them by SortedObjectIDs.
                            group.LoadData();
                        }

                        foreach (var gr in allGroups)
                        {
                            ObjectGroup newGroup = new ObjectGroup(ObjectGroup.enGroupType.Player);
                            newGroup.Objects = new List<Base>();
                            foreach (var p in gr.ListPlayers)
                            {
                                // Members whose Id was not registered in the players pass are
                                // dropped, and a group left with no members is skipped entirely.
                                if (playerRefs.TryGetValue(p.Id, out Player o))
                                {
                                    newGroup.Objects.Add(o);
                                }
                            }

                            if (newGroup.Objects.Count > 0)
                            {
                                foreach (Player member in newGroup.Objects)
                                {
                                    // Unsaved, non-anonymous members are saved here so they have
                                    // real IDs before SetSortedObjectIDs runs. Once saved, their
                                    // ID is no longer 0, so the later newPlayers count does not
                                    // add them a second time.
                                    if (member.ID == 0 && !member.IsAnon)
                                    {
                                        App.Database.SaveItem(member);
                                        newPlayers++;
                                    }
                                }
                                newGroup.SetSortedObjectIDs();

                                // A group is created only when no existing group has the same
                                // SortedObjectIDs. Progress advances only for groups that are
                                // actually written.
                                if (!(currentPlayerGroupList.Any(p => p.SortedObjectIDs.Equals(newGroup.SortedObjectIDs))))
                                {
                                    // Each member is stored as its own ObjectGroup row. The first
                                    // row is built with 0, saved to obtain its ID, then given that
                                    // ID as GroupID and saved again. Every later member row is
                                    // built with that first ID as the leading constructor
                                    // argument.
                                    int order = 0;
                                    foreach (Player o in newGroup.Objects)
                                    {
                                        ObjectGroup newPlayerGroup = new ObjectGroup(order, o.ID, ObjectGroup.enGroupType.Player, gr.Name);
                                        App.Database.SaveItem(newPlayerGroup);

                                        if (order == 0)
                                        {
                                            order = newPlayerGroup.ID;
                                            newPlayerGroup.GroupID = order;
                                            App.Database.SaveItem(newPlayerGroup);
                                        }
                                    }
                                    await Data.Progress.UpdateProgress(progress, ++count);
                                }
                            }
                        }
                    }

                    if (!allLocations.IsNullOrEmpty())
                    {
                        foreach (var location in allLocations)
                        {
                            Location newLocation = new Location();
                            // Locations follow the player rule: a case-insensitive name match
                            // reuses the existing record, and otherwise a new unsaved Location is
                            // kept.
                            if (currentLocationsList.Any(l => l.Name.Equals(location.Name, StringComparison.OrdinalIgnoreCase)))
                                newLocation = currentLocationsList.First(l => l.Name.Equals(location.Name, StringComparison.OrdinalIgnoreCase));
                            newLocation.Name = location.Name;

                            if (location.Id > 0)
                                locationRefs.Add(location.Id, newLocation);
                            await Data.Progress.UpdateProgress(progress, ++count);
                        }
                    }

                    if (!allGames.IsNullOrEmpty())
                    {
                        foreach (var game in allGames)
                        {
                            Game newGame = new Game(game.Name);
                            newGame.IsDirty = false;

                            // Games with a BGG ID are matched on that ID, and all others on an
                            // exact, case-sensitive title match. When a match is found, the
                            // freshly built Game is discarded, together with the BGGID and
                            // IsCollectionSynced values just set on it.
                            if (game.BggID > 0)
                            {
                                newGame.BGGID = (int)game.BggID;
                                newGame.IsCollectionSynced = true;
                                if (currentGamesList.Any(g => g.BGGID == game.BggID))
                                {
                                    newGame = currentGamesList.First(g => g.BGGID == game.BggID);
                                    // LoadData is called on a matched game so its ScoreSheets are
                                    // available for the score sheet search below.
                                    newGame.LoadData();
                                }
                            }
                            else
                            {
                                if (currentGamesList.Any(g => g.Title.Equals(game.Name)))
                                {
                                    newGame = currentGamesList.First(g => g.Title.Equals(game.Name));
                                    newGame.LoadData();
                                }
                            }

                            // The four numeric fields are overwritten on both new and matched
                            // games, using plain casts from the source values.
                            newGame.MaxPlayers = (int)game.MaxPlayers;
                            newGame.MinPlayers = (int)game.MinPlayers;
                            newGame.PlayingTime = (int)game.PlayingTime;
                            newGame.Year = (int)game.YearPublished;

                            if (game.Id > 0)
                                gameRefs.Add(game.Id, newGame);

                            if (!game.ListGameRounds.IsNullOrEmpty())
                            {
                                ScoreSheet newScoreSheet = null;

                                // Picks the first reusable sheet. A saved sheet qualifies only
                                // when GetScoreSheetUsage reports 0; its stored rounds are deleted
                                // and its round list emptied. An unsaved sheet qualifies only when
                                // the game itself is unsaved. If neither kind exists, a new sheet
                                // named "ScorePal" is added to the game.
                                foreach (ScoreSheet sheet in newGame.ScoreSheets)
                                {
                                    if (sheet.ID > 0)
                                    {
                                        if (App.Database.GetScoreSheetUsage(sheet.ID) == 0)
                                        {
                                            newScoreSheet = sheet;
                                            newScoreSheet.LoadData();
                                            foreach (Round round in newScoreSheet.Rounds)
                                            {
                                                App.Database.DeleteItem(round);
                                            }
                                            newScoreSheet.Rounds = new System.Collections.ObjectModel.ObservableCollection<Round>();
                                            break;
                                        }
                                    }
                                    else if (sheet.ID == 0 && newGame.ID == 0)
                                    {
                                        newScoreSheet = sheet;
                                        newScoreSheet.Rounds = new System.Collections.ObjectModel.ObservableCollection<Round>();
                                        break;
                                    }
                                }
                                if (newScoreSheet == null)
                                {
                                    newScoreSheet = new ScoreSheet("ScorePal");
                                    newGame.ScoreSheets.Add(newScoreSheet);
                                }

                                // The sheet is keyed by the ScorePal game Id so that plays can
                                // find it through the same key as gameRefs.
                                scoresheetRefs.Add(game.Id, newScoreSheet);

                                foreach (var round in game.ListGameRounds)
                                {
                                    // Only rounds with a positive Id are added. Each new round is
                                    // recorded by its ScorePal Id.
                                    if (round.Id > 0)
                                    {
                                        Color? roundColor = null;
                                        if (round.Color != 0)
                                        {
                                            // The colour is formatted as at least six hex digits,
                                            // and the last six are kept, dropping any higher byte.
                                            // For example, FF3366CC becomes 3366CC, which is then
                                            // passed to FromHex. A value of 0 leaves the round
                                            // without a colour.
                                            var hex = round.Color.ToString("X6");
                                            hex = hex.Substring(hex.Length - 6, 6);
                                            roundColor = Xamarin.Forms.Color.FromHex(hex);
                                        }
                                        var newRound = newScoreSheet.AddRound(round.Name, roundColor);
                                        roundRefs.Add(round.Id, newRound);
                                    }
                                }
                            }
                            else
                            {
                                // A game without source rounds falls back to its first existing
                                // sheet. If it has none, no entry is made, and its plays later get
                                // a null sheet.
                                if (!newGame.ScoreSheets.IsNullOrEmpty())
                                {
                                    scoresheetRefs.Add(game.Id, newGame.ScoreSheets[0]);
                                }
                            }
                            await Data.Progress.UpdateProgress(progress, ++count);
                        }
                    }

                    // These counts are taken before saving, while ID 0 still marks a record that
                    // has never been stored. Anonymous players are excluded because they are never
                    // saved.
                    newPlayers += playerRefs.Values.Count(p => p.ID == 0 && !p.IsAnon);
                    newLocations = locationRefs.Values.Count(p => p.ID == 0);
                    newGames = gameRefs.Values.Where(p => p.ID == 0).ToList();
                    // Because IsDirty was cleared on all loaded games at the start, this counts
                    // only existing games that were changed during this import.
                    updatedGames = gameRefs.Values.Count(p => p.ID > 0 && p.IsDirty == true);
                    var newRounds = roundRefs.Values.Count(p => p.ID == 0);

                    try
                    {
                        // Only games that are new to the store are sent to BGG.UpdateGameData. Any
                        // exception from that call is discarded, so the import still saves its
                        // data.
                        await PelveRa.Data.BGG.UpdateGameData(progress, newGames, 3);
                    }
                    catch
                    {
                    }

                    // Players, locations and games are saved first, in one transaction, so that
                    // plays built afterwards refer to stored records. Anonymous players are left
                    // out of this save.
                    DatabaseBase.Database.RunInTransaction(() =>
                    {
                        App.Database.SaveItems(playerRefs.Values.Where(p => !p.IsAnon), false);

                        App.Database.SaveItems(locationRefs.Values, false);

                        foreach (var game in gameRefs.Values)
                        {
                            game.Save(null, true);
                        }
                    });

                    // Progress restarts with the same total, but count keeps its current value, so
                    // the bar continues from where the earlier passes left it.
                    Data.Progress.StartProgress(progress, "Importing ScorePal Data:", total);

                    if (!allPlays.IsNullOrEmpty())
                    {
                        foreach (var play in allPlays)
                        {
                            Game game = null;
                            long gameID = 0;

                            // A play without a game link is matched by the text before the first
                            // '#' in its name, trimmed and compared without case. For example,
                            // "Catan #3" looks for a game titled "Catan". The matched dictionary
                            // key becomes gameID so that the score sheet lookup below still works.
                            if (play.Game == null)
                            {
                                if (!String.IsNullOrEmpty(play.Name))
                                {
                                    if (play.Name.Contains("#"))
                                    {
                                        var title = play.Name.Split('#')[0];
                                        if (gameRefs.Any(game => game.Value.Title.Equals(title.Trim(), StringComparison.OrdinalIgnoreCase)))
                                        {
                                            var element = gameRefs.First(game => game.Value.Title.Equals(title.Trim(), StringComparison.OrdinalIgnoreCase));
                                            game = element.Value;
                                            gameID = element.Key;
                                        }
                                    }
                                }
                            }
                            else if (play.Game.Id > 0 && gameRefs.TryGetValue(play.Game.Id, out game))
                            {
                                // gameID stays 0 when no game is found, and the whole play is then
                                // skipped apart from progress.
                                gameID = play.Game.Id;
                            }

                            if (game != null)
                            {
                                Play BRPlay = new Play(game);

                                // A play whose BGG ID is already stored replaces that stored play
                                // only when the ScorePal play has rows of Type 0. Otherwise it is
                                // skipped, and count is incremented directly so the progress
                                // position stays in step.
                                if (play.BggID > 0)
                                {
                                    BRPlay.BGGID = (int)play.BggID;
                                    BRPlay.IsBGGSynced = true;

                                    if (currentPlaysList.Any(p => p.BGGID == play.BggID))
                                    {
                                        /////If play from ScorePal has score data and play from BR does not, then save play from ScorePal
                                        bool hasScoreData = false;

                                        if (play.ScoreTable != null)
                                        {
                                            if (play.ScoreTable.ListScoreRows.Count(r => r.Type == 0) > 0)
                                            {
                                                hasScoreData = true;
                                            }
                                        }

                                        if (!hasScoreData)
                                        {
                                            count++;
                                            continue;
                                        }

                                        // The stored play is loaded, so its existing player scores
                                        // can be matched and updated below instead of duplicated.
                                        BRPlay = currentPlaysList.First(p => p.BGGID == play.BggID);
                                        BRPlay.LoadData();

                                        if (!BRPlay.PlayerScores.IsNullOrEmpty() && BRPlay.PlayerScores[0].RoundScores.IsNullOrEmpty())
                                        {
                                            if (!hasScoreData)
                                            {
                                                count++;
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // The play is queued for saving now; the duplicate check at the
                                // end of this pass may still remove it.
                                playRefs.Add(BRPlay);

                                if (play.Location != null)
                                {
                                    if (play.Location.Id > 0 && locationRefs.TryGetValue(play.Location.Id, out Location location))
                                    {
                                        // Location ids that were not registered in the locations
                                        // pass leave the play's location unchanged.
                                        BRPlay.Location = location;
                                    }
                                }

                                BRPlay.IgnoreWinStats = play.IsIgnoredFromStats;
                                BRPlay.Comments = play.Comment;

                                // The source duration is divided by 1000 and truncated, so 5400000
                                // becomes 5400.
                                BRPlay.Duration = (int)(play.Duration / 1000d);
                                // DateString is tried first. DateLong is used only when parsing
                                // fails and the value is positive; it is divided by 1000 and
                                // counted in seconds from the Unix epoch.
                                if (DateTime.TryParse(play.DateString, out var convertedDateTime))
                                    BRPlay.DateTime = convertedDateTime;
                                else if (play.DateLong > 0) //this is bad way of getting the calendar date but since we have no timezone data
                                    BRPlay.DateTime = DateTime.UnixEpoch.AddSeconds(play.DateLong / 1000).ToLocalTime();

                                // When the game has no entry in scoresheetRefs, scoreSheet ends up
                                // null, and every player score below is given that null sheet.
                                if (scoresheetRefs.TryGetValue(gameID, out ScoreSheet scoreSheet))
                                    BRPlay.ScoreSheet = scoreSheet;

                                // newPlayerCount counts anonymous participants within this play
                                // only. The k-th anonymous participant takes anonPlayers[k], or a
                                // new unsaved "Anon k+1" once the list runs out.
                                int newPlayerCount = 0;
                                // Anonymous players are renamed locally, so each score remembers
                                // the participant's name as it appears in the file. SourceName
                                // returns that name, or the player's current name when none was
                                // recorded. Score cells and winners are matched by this name.
                                Dictionary<PlayerScore, string> sourceNames = new Dictionary<PlayerScore, string>();
                                string SourceName(PlayerScore score) => sourceNames.TryGetValue(score, out var name) ? name : score.Player.Name;
                                foreach (var par in play.ListParticipants)
                                {
                                    if (par.Player != null)
                                    {
                                        if (par.Player.Id > 0 && playerRefs.TryGetValue(par.Player.Id, out Player player))
                                        {
                                            if (player.IsAnon)
                                            {
                                                if (newPlayerCount < anonPlayers.Count)
                                                {
                                                    player = anonPlayers[newPlayerCount];
                                                }
                                                else
                                                {
                                                    player = new Player() { Name = "Anon " + (newPlayerCount + 1), IsAnon = true };
                                                }
                                                newPlayerCount++;
                                            }

                                            // Matching by PlayerID lets an overwritten play update
                                            // its existing scores. Unsaved anonymous placeholders
                                            // have ID 0 and always get a new score.
                                            PlayerScore playerScore = BRPlay.PlayerScores.Find(p => player.ID > 0 && p.PlayerID == player.ID);
                                            // A new PlayerScore is created when no existing score
                                            // matches this player.
                                            if (playerScore == null)
                                                playerScore = new PlayerScore(BRPlay, player, scoreSheet);
                                            // The sheet is assigned again because a reused score
                                            // from a stored play may point to a different sheet.
                                            playerScore.ScoreSheet = scoreSheet;
                                            playerScore.FirstPlay = par.IsNew;
                                            playerScore.Victory = par.IsWinner;
                                            playerScore.Team = par.TeamOrColor;
                                            // Going through a string converts the score to
                                            // decimal. A value that will not parse leaves the
                                            // previous total unchanged. The score is set without
                                            // judging the winner again: the file's winner stays.
                                            if (decimal.TryParse(par.Score.ToString(), out var decimalScore))
                                                playerScore.SetTotalScore(decimalScore);

                                            // Reused scores are already in the list, so only new
                                            // ones are added.
                                            if (!BRPlay.PlayerScores.Contains(playerScore))
                                                BRPlay.PlayerScores.Add(playerScore);
                                            sourceNames[playerScore] = par.Player.Name;
                                        }
                                    }
                                }
                                // PlayerCount is updated only when at least one score exists;
                                // otherwise it keeps its previous value.
                                if (!BRPlay.PlayerScores.IsNullOrEmpty())
                                    BRPlay.PlayerCount = BRPlay.PlayerScores.Count;

                                PelveRa.Data.BGG.CreateSupportedTeamNames(BRPlay);

                                if (play.ScoreTable != null)
                                {
                                    // For each player, the Type 0 rows are walked in order, and
                                    // the cell whose player name exactly equals the source name is
                                    // taken. roundIndex advances only when a cell is found. For
                                    // example, with cells in rows 1 and 3, those values fill
                                    // RoundScores[0] and RoundScores[1]. Existing RoundScores are
                                    // reused by position, and a value that does not parse keeps
                                    // the previous score.
                                    foreach (var ps in BRPlay.PlayerScores)
                                    {
                                        if (ps.RoundScores == null)
                                            ps.RoundScores = new List<RoundScore>();

                                        int roundIndex = 0;
                                        var psName = SourceName(ps);
                                        foreach (var row in play.ScoreTable.ListScoreRows.Where(r => r.Type == 0))
                                        {
                                            var cell = row.ListScoreCells.FirstOrDefault(c => c.Player.Name.Equals(psName));
                                            if (cell != null)
                                            {
                                                if (roundIndex >= ps.RoundScores.Count)
                                                    ps.RoundScores.Add(new RoundScore { PlayerScoreID = ps.ID, PlayerScore = ps });

                                                if (decimal.TryParse(cell.Value, out var decimalScore))
                                                    ps.RoundScores[roundIndex].Score = decimalScore;

                                                roundIndex++;
                                            }
                                        }
                                    }
                                }

                                // ListWinners is applied after the participant pass, so its
                                // IsWinner value overrides the Victory set from the participants.
                                // A winner is matched to a score by source name and must have a
                                // registered player Id.
                                foreach (var player in play.ListWinners)
                                {
                                    if (player.Player != null)
                                    {
                                        if (player.Player.Id > 0 && playerRefs.TryGetValue(player.Player.Id, out Player p))
                                        {
                                            var playerScore = BRPlay.PlayerScores.FirstOrDefault(p => SourceName(p).Equals(player.Player.Name));
                                            if (playerScore != null)
                                            {
                                                playerScore.Victory = player.IsWinner;
                                            }
                                        }
                                    }
                                }

                                // Plays without a BGG ID are compared against stored non-BGG plays
                                // of the same game and DateString. If one is equal by
                                // Equals(BRPlay, false) and is not a BGG extra, the imported play
                                // is dropped from the save list.
                                if (play.BggID <= 0)
                                {
                                    var nonBGGPlays = currentPlaysList.Where(pl => pl.BGGID == 0 && pl.GameID == BRPlay.GameID).ToList();

                                    if (currentPlaysList.Any(pl => pl.BGGID == 0 && pl.GameID == BRPlay.GameID && pl.DateString == BRPlay.DateString))
                                    {
                                        foreach (var nonBGGPlay in currentPlaysList.Where(pl => pl.BGGID == 0 && pl.GameID == BRPlay.GameID && pl.DateString == BRPlay.DateString))
                                        {
                                            if (nonBGGPlay.Equals(BRPlay, false) && !nonBGGPlay.IsBGGExtra)
                                            {
                                                if (playRefs.Contains(BRPlay))
                                                {
                                                    playRefs.Remove(BRPlay);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            await Data.Progress.UpdateProgress(progress, ++count);
                        }

                        // Detailed player strings are built for every queued play before the save
                        // transaction runs.
                        Play.CreateDetailedPlayerStrings(playRefs, false);
                        DatabaseBase.Database.RunInTransaction(() =>
                        {
                            // New plays are counted inside the transaction but before any Save
                            // call, while unsaved plays still have ID 0.
                            newPlays = playRefs.Count(p => p.ID == 0);
                            foreach (var play in playRefs)
                            {
                                // Tags are taken from each play's comments just before that play
                                // is saved.
                                PelveRa.Data.BGG.GetTagsFromComments(play);
                                play.Save(true, false);
                            }
                        });
                    }
                }

                // newGames holds the games that were unsaved before the first transaction, so its
                // count reports new games even after they have been saved.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Import Complete", $"{newPlayers} new players imported.\n{newLocations} new locations imported.\n{newGames.Count()} new games imported.\n{updatedGames} games updated.\n{newPlays} new plays imported.", "OK");
            }
            catch (Realms.Exceptions.RealmPermissionDeniedException ex)
            {
                // Only a RealmPermissionDeniedException is turned into an alert here; the
                // exception message is appended to the explanation.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Permission Denied", "ScorePal file cannot be accessed because permission was denied.\n" + ex.Message, "OK");
            }
        }
    }
}
