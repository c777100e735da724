/*
 * Joins a game to a tag by their IDs, and looks up the Tag object from the database only when
 * asked.
 */
using SQLite;

namespace PelveRa
{
    public class GameTag : Base
    {
        public int TagID { get; set; }
        public int GameID { get; set; }
        [IgnoreAttribute]//Not Persisted in database
        [Newtonsoft.Json.JsonIgnore]
        public Tag Tag { get; set; }
        public void LoadData()
        {
            // Looks up at most once, and never for a TagID of zero or less.
            if (Tag == null && TagID>0)
            {
                Tag = App.Database.GetTag(TagID);
            }
        }
        public void Delete()
        {
            App.Database.DeleteItem(this);
        }

        public GameTag()
        {
        }
    }
}
