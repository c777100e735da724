using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PropertyChanged;
using Realms;

namespace PelveRa.ScorePal
{
    /// <summary>
    /// Realm object for game.
    /// </summary>
    [Realms.Preserve(AllMembers = true)]
    public class GameRealm : RealmObject
    {
        /// <summary>
        /// Id for entity.
        /// </summary>
        [PrimaryKey]
        [MapTo("id")]
        [DoNotNotify]
        public long Id { get; set; }

        /// <summary>
        /// BGG id - set for games from BGG.
        /// </summary>
        [MapTo("bggID")]
        [DoNotNotify]
        public long BggID { get; set; }

        /// <summary>
        /// Name.
        /// </summary>
        [MapTo("name")]
        [DoNotNotify]
        public string Name { get; set; }

        /// <summary>
        /// Original name of game.
        /// </summary>
        [MapTo("originalName")]
        [DoNotNotify]
        public string OriginalName { get; set; }

        /// <summary>
        /// Icon for game.
        /// </summary>
        [MapTo("icon")]
        [DoNotNotify]
        public string Icon { get; set; }

        /// <summary>
        /// Genre of game.
        /// </summary>
        [MapTo("gameGenre")]
        [DoNotNotify]
        public GameGenreRealm GameGenre { get; set; }

        /// <summary>
        /// List of game rounds.
        /// </summary>
        [MapTo("listGameRounds")]
        public IList<GameRoundsRealm> ListGameRounds { get; }

        /// <summary>
        /// List of Plays.
        /// </summary>
        [MapTo("listPlays")]
        public IList<PlayRealm> ListPlays { get; }

        /// <summary>
        /// Number of plays made.
        /// </summary>
        [MapTo("playsCount")]
        [DoNotNotify]
        public long PlaysCount { get; set; }

        /// <summary>
        /// If is User Made.
        /// </summary>
        [MapTo("userMade")]
        [DoNotNotify]
        public bool UserMade { get; set; }

        /// <summary>
        /// Rules.
        /// </summary>
        [MapTo("rules")]
        [DoNotNotify]
        public string Rules { get; set; }

        /// <summary>
        /// Winner Score Type, stored as index of actual enum value.
        /// </summary>
        [MapTo("winnerScoreType")]
        [DoNotNotify]
        public long WinnerScoreType { get; set; }

        /// <summary>
        /// If the winning score type allows, this sets the target score needed to win.
        /// </summary>
        [MapTo("targetWinningScore")]
        [DoNotNotify]
        public long TargetWinningScore { get; set; }

        /// <summary>
        /// If set to true, the winners will always be set manually when saving points.
        /// </summary>
        [MapTo("setWinnersManually")]
        [DoNotNotify]
        public bool SetWinnersManually { get; set; }

        /// <summary>
        /// Default score operation when saving points. Stored as the index in the Operations enum.
        /// </summary>
        [MapTo("defaultScoreOperation")]
        [DoNotNotify]
        public long DefaultScoreOperation { get; set; }

        /// <summary>
        /// True if the game can have fractional (e.g. 12.5) score values. This doesn't affect dinamic rounds.
        /// </summary>
        [MapTo("useFractionalScores")]
        [DoNotNotify]
        public bool UseFractionalScores { get; set; }

        /// <summary>
        /// True if we should use dinamic rounds.
        /// </summary>
        [MapTo("useDinamicRounds")]
        [DoNotNotify]
        public bool UseDinamicRounds { get; set; }

        /// <summary>
        /// Last play.
        /// </summary>
        [MapTo("lastPlay")]
        [DoNotNotify]
        public PlayRealm LastPlay { get; set; }

        /// <summary>
        /// Last game play date.
        /// </summary>
        [MapTo("lastPlayed")]
        [DoNotNotify]
        public long LastPlayed { get; set; }

        #region Extended details

        /// <summary>
        /// Minimal number of players.
        /// </summary>
        [MapTo("minPlayers")]
        [DoNotNotify]
        public long MinPlayers { get; set; }

        /// <summary>
        /// Maximum number of players.
        /// </summary>
        [MapTo("maxPlayers")]
        [DoNotNotify]
        public long MaxPlayers { get; set; }

        /// <summary>
        /// Playing time.
        /// </summary>
        [MapTo("playingTime")]
        [DoNotNotify]
        public long PlayingTime { get; set; }

        /// <summary>
        /// Minimal play time.
        /// </summary>
        [MapTo("minPlayTime")]
        [DoNotNotify]
        public long MinPlayTime { get; set; }

        /// <summary>
        /// Maximum play time.
        /// </summary>
        [MapTo("maxPlayTime")]
        [DoNotNotify]
        public long MaxPlayTime { get; set; }

        /// <summary>
        /// Year published.
        /// </summary>
        [MapTo("yearPublished")]
        [DoNotNotify]
        public long YearPublished { get; set; }

        /// <summary>
        /// Age limit.
        /// </summary>
        [MapTo("age")]
        [DoNotNotify]
        public long Age { get; set; }

        /// <summary>
        /// Description.
        /// </summary>
        [MapTo("description")]
        [DoNotNotify]
        public string Description { get; set; }

        #endregion

        /// <summary>
        /// If this was deleted, we don't want to show it but maybe we need for stats.
        /// </summary>
        [MapTo("isDeleted")]
        [DoNotNotify]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// True if all game data was uploaded to server.
        /// </summary>
        [MapTo("isUploadedToScorePal")]
        [DoNotNotify]
        public bool IsUploadedToScorePal { get; set; }

        /// <summary>
        /// How player name and score should be shown on plays when logging plays.
        /// Stored as indexes of ScorePlayListViewType enum value.
        /// </summary>
        [MapTo("playsViewType")]
        [DoNotNotify]
        public long PlaysViewType { get; set; }

        /// <summary>
        /// Realm builds an instance through this public parameterless constructor every time it
        /// reads a stored game, and application code also uses it to create a new one before it is
        /// added. Logic placed here would run on both paths. It would run before Realm binds the
        /// object to its stored row, so it could not rely on any persisted value.
        /// </summary>
        public GameRealm()
        {

        }
    }
}
