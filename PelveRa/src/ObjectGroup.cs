/*
 * Stores group membership as one row per member, linking an object's ID to a shared GroupID with a
 * type and a group name. LoadData fills Objects with the current members for player and playlist
 * groups and rebuilds SortedObjectIDs. Save then compares that loaded list with a new one inside a
 * transaction. Save relies on Objects having been loaded first whenever the instance already has
 * an ID.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRa
{
    public class ObjectGroup : Base
    {
        /// <summary>
        /// Playlist and PlayerGroup are aliases, and so is Expansion: they share the values 3, 2
        /// and 1 with PlayList, Player and BoardGame.
        /// </summary>
        public enum enGroupType { BoardGame = 1, Player, PlayList, Playlist = PlayList, PlayerGroup = Player, Expansion = BoardGame }

        #region private variables
        private string objectString;
        #endregion

        #region public properties
        public int GroupID { get; set; }
        public int ObjectID { get; set; }
        public int GroupType { get; set; }
        public string Name { get; set; }
        [Ignore]
        public Base Oject { get; set; }
        [Ignore, JsonIgnore]
        public List<Base> Objects { get; set; }
        [Ignore, JsonIgnore]
        public string SortedObjectIDs { get; set; }
        [JsonIgnore]
        public string ObjectString
        {
            // Adds a space after each comma for display. A null value reads as "".
            get
            {
                if (objectString != null)
                    return objectString.Replace(",", ", ");
                return "";
            }
            set
            {
                objectString = value;
            }
        }
        [Ignore, JsonIgnore]
        public enGroupType GroupTypeEnum
        {
            get
            {
                // Parsing the number's string yields that value even when no named member matches
                // it.
                return (enGroupType)Enum.Parse(typeof(enGroupType), GroupType.ToString(), true);
            }
            set
            {
                GroupType = (int)value;
            }
        }
        #endregion

        #region constructors
        public ObjectGroup()
        {
        }

        public ObjectGroup(enGroupType groupType)
        {
            GroupTypeEnum = groupType;
        }

        public ObjectGroup(int groupId, int objectId, enGroupType groupType, string name)
        {
            GroupID = groupId;
            ObjectID = objectId;
            GroupTypeEnum = groupType;
            Name = name;
        }
        #endregion

        #region public methods
        public void LoadData()
        {
            // BoardGame groups and unsaved groups leave Objects as it was, but the sorted IDs are
            // still rebuilt.
            if (GroupID > 0)
            {
                if (GroupTypeEnum == enGroupType.Player)
                {
                    Objects = new List<Base>();
                    Objects.AddRange(App.Database.GetPlayersInGroup(GroupID));
                }
                else if (GroupTypeEnum == enGroupType.PlayList)
                {
                    Objects = new List<Base>();
                    Objects.AddRange(App.Database.GetGamesInGroup(GroupID));
                }
            }

            SetSortedObjectIDs();
        }

        public void Save(List<Base> newObjects)
        {
            DatabaseBase.Database.RunInTransaction(() =>
            {
                // A new group is created by saving the first member row with GroupID 0, then
                // reusing that row's generated ID as the GroupID for itself and every later row.
                // For example, if member 5 is saved as row 40, both its row and member 9's row get
                // GroupID 40.
                if (ID == 0)
                {
                    //Create a set of groupings, one for each object
                    var groupID = 0;
                    foreach (var obj in newObjects)
                    {
                        var og = new ObjectGroup(groupID, obj.ID, GroupTypeEnum, Name);
                        App.Database.SaveItem(og);
                        if (groupID == 0)
                        {
                            groupID = og.ID;
                            og.GroupID = groupID;
                            App.Database.SaveItem(og);
                        }
                    }
                }
                else
                {
                    // remove the items no longer in the list
                    foreach (var obj in Objects)
                    {
                        if (!newObjects.Any(pl => pl.ID == obj.ID))
                        {
                            var og = App.Database.GetObjectGroup(GroupID, obj.ID, GroupTypeEnum);
                            if (og != null)
                                App.Database.DeleteItem(og);
                        }
                    }

                    // add the new items in the list
                    foreach (var obj in newObjects)
                    {
                        if (!Objects.Any(pl => pl.ID == obj.ID))
                        {
                            var og = new ObjectGroup(GroupID, obj.ID, GroupTypeEnum, Name);
                            App.Database.SaveItem(og);
                            continue;
                        }
                        // Members kept in the group have their row re-saved so a renamed group
                        // updates every row.
                        var objGroup = App.Database.GetObjectGroup(GroupID, obj.ID, GroupTypeEnum);
                        if (objGroup != null)
                        {
                            objGroup.Name = Name;
                            App.Database.SaveItem(objGroup);
                        }
                    }
                }
            });
            IsDirty = false;
        }

        /// <summary>
        /// Builds an ascending, comma-separated list of member IDs. Null members, members with ID 0
        /// and anonymous players in player groups are skipped. For example, IDs 7, 3 and 0 give
        /// "3,7".
        /// </summary>
        public void SetSortedObjectIDs()
        {
            SortedObjectIDs = "";
            if (!Objects.IsNullOrEmpty())
            {
                foreach (var obj in Objects.OrderBy(p => p.ID))
                {
                    if (obj == null || obj.ID == 0)
                        continue;
                    var player = obj as Player;
                    if (player != null && GroupTypeEnum == enGroupType.Player && player.IsAnon)
                        continue;

                    // The comma is added only once an ID is already present, so no leading
                    // separator appears.
                    if (!string.IsNullOrEmpty(SortedObjectIDs))
                        SortedObjectIDs += ",";

                    SortedObjectIDs += obj.ID.ToString();
                }
            }
        }
        #endregion
    }
}
