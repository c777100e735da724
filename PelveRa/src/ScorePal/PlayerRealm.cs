/*
 * Realm-persisted player with identity fields, enabled and default flags, and play history kept
 * both as a list and as summary values.
 */
using Realms;
using System.Collections.Generic;

namespace PelveRa.ScorePal
{
    public class PlayerRealm : RealmObject
    {
        [PrimaryKey]
        [MapTo("id")]
        public long Id { get; set; }

        [MapTo("bggID")]
        public long BggID { get; set; }

        [MapTo("bggUsername")]
        public string BggUsername { get; set; }

        [MapTo("name")]
        public string Name { get; set; }

        [MapTo("icon")]
        public string Icon { get; set; }

        /// <summary>
        /// Realm supplies this list; its items can be edited but the list itself cannot be
        /// replaced.
        /// </summary>
        [MapTo("listPlays")]
        public IList<PlayRealm> ListPlays { get; }

        [MapTo("isDefaultPlayer")]
        public bool IsDefaultPlayer { get; set; }

        [MapTo("isEnabled")]
        public bool IsEnabled { get; set; }

        [MapTo("anonymousIndex")]
        public long AnonymousIndex { get; set; }

        /// <summary>
        /// Stored on its own, so nothing in this class keeps it in step with ListPlays.
        /// </summary>
        [MapTo("playsCount")]
        public long PlaysCount { get; set; }

        /// <summary>
        /// Link to a PlayRealm object; it may be null.
        /// </summary>
        [MapTo("lastPlay")]
        public PlayRealm LastPlay { get; set; }

        [MapTo("lastPlayed")]
        public long LastPlayed { get; set; }
    }
}
