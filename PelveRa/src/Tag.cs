/*
 * Represents a named tag stored in the database, with two selection states for the UI that are
 * kept out of both SQLite and JSON. Selection and Selected each also raise a change for ImgSource,
 * because the icon is worked out from them. The constructor that takes a game ID makes a Play tag.
 * The constructor that takes only a name makes a Game tag with GameID zero.
 */
using SQLite;
using System;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace PelveRa
{
    public class Tag : Base
    {
        public enum enSelection { None, Show, Hide }
        enSelection selection;
        [IgnoreAttribute]
        [JsonIgnore]
        public enSelection Selection
        {
            get { return selection; }
            set
            {
                if (selection != value)
                {
                    selection = value;
                    OnPropertyChanged("Selection");
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        bool isSelected;
        [IgnoreAttribute]
        [JsonIgnore]
        public bool Selected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("Selected");
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        [IgnoreAttribute]
        [JsonIgnore]
        public string ImgSource
        {
            get
            {
                // Selected or Show takes priority over Hide: a tag with Selected true and
                // Selection set to Hide still gets the first icon.
                if (Selected || (Selection == enSelection.Show))
                    return "Icon_m.png";
                else if (Selection == enSelection.Hide)
                    return "icon_cross.png";
                else
                    return "silhouette.png";
            }
        }

        public enum enTagType { Play, Game, Image }
        public enTagType TagType { get; set; }      
        public async Task Save()
        {
            // The database write runs on a worker thread. IsDirty is cleared only after the write
            // finishes, and it keeps its value if SaveItem throws.
            await Task.Run(() => { App.Database.SaveItem(this); });
            IsDirty = false;
        }
        public void Delete()
        {
            App.Database.DeleteItem(this);
        }
        /// <summary>
        /// GameID is left out of JSON but is not marked to be skipped by SQLite.
        /// </summary>
        [JsonIgnore]
        public int GameID { get; set; }

        public string Name { get; set; }
        public override string ToString()
        {
            return Name;
        }

        public Tag() { }

        public Tag(int gameID, string name) 
        {
            GameID = gameID;
            Name = name;
            TagType = enTagType.Play;   //  added by plays
        }
        public Tag(string name)
        {
            GameID = 0;
            Name = name;
            TagType = enTagType.Game;       //  added by games or properties
        }

    }
}
