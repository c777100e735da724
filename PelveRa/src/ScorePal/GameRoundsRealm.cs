/*
 * Realm-persisted record linked to a game, with name, description, color, icon and position, each
 * stored under its MapTo schema name.
 */
using Realms;
using Newtonsoft.Json;

namespace PelveRa.ScorePal
{
    public class GameRoundsRealm : RealmObject
    {
        [PrimaryKey]
        [MapTo("id")]
        public long Id { get; set; }

        /// <summary>
        /// Persisted as a link to a GameRealm object; it may be null.
        /// </summary>
        [MapTo("game")]
        public GameRealm Game { get; set; }

        [MapTo("name")]
        public string Name { get; set; }

        [MapTo("description")]
        public string Description { get; set; }

        [MapTo("color")]
        public long Color { get; set; }

        [MapTo("icon")]
        public string Icon { get; set; }

        [MapTo("position")]
        public long Position { get; set; }

    }
}
