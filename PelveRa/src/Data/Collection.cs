/*
 * Defines property bags for collection entries. CollectionData wraps one CollectionItem, which
 * pairs a Status of boolean flags with a LoginData user. CollectionItem2 holds the same flags as
 * integers and turns them into a form-encoded string through Serialise.
 */
namespace PelveRa.Data
{
    public class CollectionData
    {
        public CollectionItem item { get; set; }
    }

    public class CollectionItem
    {
        public int collid { get; set; }
        public int objectid { get; set; }
        public string objecttype { get; set; } = "thing";
        public Status status { get; set; }
        public string objectname { get; set; }
        public LoginData user { get; set; }

        /// <summary>
        /// Both timestamps are kept as raw strings; nothing here parses them.
        /// </summary>
        public string tstamp { get; set; }

        public string status_tstamp { get; set; }
        public int wishlistpriority { get; set; }
    }

    public class CollectionItem2
    {
        public string fieldname { get; set; }
        public int collid { get; set; }
        public int objectid { get; set; }
        public string objecttype { get; set; } = "thing";
        public int own { get; set; }
        public int PrevOwned { get; set; }
        public int ForTrade { get; set; }
        public int WishList { get; set; }
        public int WishListPriority { get; set; }
        public int WantinTrade { get; set; }
        public int WantToPlay { get; set; }
        public int WantToBuy { get; set; }
        public int Preordered { get; set; }
        /// <summary>
        /// B1, ajax and action have defaults here, but Serialise writes its own fixed text for
        /// these and for fieldname and objecttype, so setting these properties does not change its
        /// output.
        /// </summary>
        public string B1 { get; set; } = "Cancel";
        public int ajax { get; set; } = 1;
        public string action { get; set; } = "savedata";

        public string Serialise()
        {
            // Only integers are interpolated, so no escaping is needed. With collid 5, objectid 12
            // and own 1, the output begins
            // "fieldname=status&collid=5&objecttype=thing&objectid=12&own=1&prevowned=0". Note
            // that WantinTrade is sent under the key want.
            return $"fieldname=status&collid={collid}&objecttype=thing&objectid={objectid}&own={own}&prevowned={PrevOwned}&fortrade={ForTrade}&want={WantinTrade}&wanttoplay={WantToPlay}&wanttobuy={WantToBuy}&preordered={Preordered}&wishlist={WishList}&B1=Cancel&wishlistpriority={WishListPriority}&ajax=1&action=savedata"; 
        }

    }

    public class Status
    {
        public bool own { get; set; }
        public bool prevowned { get; set; }
        public bool fortrade { get; set; }
        public bool wishlist { get; set; }
        public bool want { get; set; }
        public bool wanttoplay { get; set; }
        public bool wanttobuy { get; set; }
        public bool preordered { get; set; }
    }
}
