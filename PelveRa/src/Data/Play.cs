/*
 * Defines the shapes for saving and deleting plays. PlayData carries an object id, date fields and
 * a PlayerData array, with defaults for ajax, action, version, objecttype, quantity and comments.
 * DeleteData names a playid and carries delete defaults.
 */
namespace PelveRa.Data
{
    public class PlayData
    {
        public int ajax { get; set; } = 1;
        public string action { get; set; } = "save";
        public int version { get; set; } = 2;
        public PlayerData[] players { get; set; }
        public string objecttype { get; set; } = "thing";
        public int objectid { get; set; }
        public int playid { get; set; }
        public string playdate { get; set; }
        public string date { get; set; }
        public int quantity { get; set; } = 1;
        public int incomplete { get; set; }
        public int minutes { get; set; }
        public string location { get; set; }
        public int length { get; set; }
        public string comments { get; set; } = "";
        public bool nowinstats { get; set; }
    }

    public class PlayerData
    {
        public string name { get; set; }
        public string username { get; set; }
        public int userid { get; set; }
        public string color { get; set; }
        /// <summary>
        /// Nullable, so a missing score stays distinct from a score of zero.
        /// </summary>
        public decimal? score { get; set; }
        /// <summary>
        /// The @ prefix escapes the C# keyword, so the property's name is new.
        /// </summary>
        public bool @new { get; set; }
        public bool win { get; set; }
        public string position { get; set; }
    }

    public class DeleteData
    {
        public int playid { get; set; }
        public string action { get; set; } = "delete";
        public int finalize { get; set; } = 1;
        public string B1 { get; set; } = "Yes";
    }
}
