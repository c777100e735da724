/*
 * Realm-persisted named location with coordinates, an accuracy value and a default flag, each
 * stored under its MapTo schema name.
 */
using Realms;

namespace PelveRa.ScorePal
{
    public class LocationRealm : RealmObject
    {
        /// <summary>
        /// Realm rejects adding a second LocationRealm with the same Id unless the add is an
        /// update.
        /// </summary>
        [PrimaryKey]
        [MapTo("id")]
        public long Id { get; set; }

        [MapTo("name")]
        public string Name { get; set; }

        [MapTo("icon")]
        public string Icon { get; set; }

        [MapTo("latitude")]
        public double Latitude { get; set; }

        [MapTo("longitude")]
        public double Longitude { get; set; }

        [MapTo("accuracy")]
        public double Accuracy { get; set; }

        [MapTo("isDefaultLocation")]
        public bool IsDefaultLocation { get; set; }
    }
}
