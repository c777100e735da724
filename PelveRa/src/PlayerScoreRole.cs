/*
 * Links one PlayerScore to one Role by their IDs; LoadData fills Role from the database only when
 * it is not attached and RoleID is set.
 */
using Xamarin.Forms;
using SQLite;
using Newtonsoft.Json;

namespace PelveRa
{
    public class PlayerScoreRole : Base
    {
        public int RoleID { get; set; }
        public int PlayerScoreID { get; set; }
        [Ignore, JsonIgnore]
        public PlayerScore PlayerScore { get; set; }
        [Ignore, JsonIgnore]
        public Role Role { get; set; }

        public PlayerScoreRole()
        {

        }

        public void LoadData()
        {
            if (Role == null && RoleID > 0)
            {
                Role = App.Database.GetRole(RoleID);
            }
        }

        public void Delete()
        {
            App.Database.DeleteItem(this);
        }
    }
}
