/*
 * Realm-persisted named group holding a list of players.
 */
using Realms;
using System.Collections.Generic;

namespace PelveRa.ScorePal
{
    public class PlayerGroupRealm : RealmObject
    {
        [PrimaryKey]
        [MapTo("id")]
        public long Id { get; set; }

        [MapTo("name")]
        public string Name { get; set; }

        /// <summary>
        /// Getter-only because Realm supplies the list; change membership by adding or removing
        /// items, never by assignment.
        /// </summary>
        [MapTo("listPlayers")]
        public IList<PlayerRealm> ListPlayers { get; }
    }
}
