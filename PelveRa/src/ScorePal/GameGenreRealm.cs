/*
 * Realm model that maps a single stored "name" field to Name.
 */
using Realms;

namespace PelveRa.ScorePal
{
    public class GameGenreRealm : RealmObject
    {
        [MapTo("name")]
        public string Name { get; set; }
    }
}
