/*
 * A role a player can take in a game, tied to the game by GameID and stored through App.Database.
 * Roles equal one another when their IDs match, so a role loaded again compares equal to one
 * already in a list, while unsaved roles with ID 0 hash by reference instead. Selected and
 * CanSelect are view-only state that raise change notices, including one for ImgSource.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using Newtonsoft.Json;

namespace PelveRa
{
    public class Role : Base
    {
        public const char roleSeparator = '／';
        [JsonIgnore]
        public int GameID { get; set; }
        public string Name { get; set; }
        public async Task Save()
        {
            // The blocking SaveItem runs on a pool thread so the caller can await it.
            await Task.Run(() =>
            {
                App.Database.SaveItem(this);
            });
        }
        public void Delete()
        {
            App.Database.DeleteItem(this);
        }

        public Role()
        { }

        public Role(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
        public override bool Equals(object obj)
        {
            // Objects that are not roles fall back to the base class comparison.
            if (!(obj is Role)) { return base.Equals(obj); }
            return this.ID.Equals(((Role)obj).ID);
        }
        public override int GetHashCode()
        {
            if (ID == 0) { return base.GetHashCode(); }
            return ID.GetHashCode();
        }

        private bool selected = false;
        [Ignore, JsonIgnore]
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected != value)
                {
                    selected = value;
                    OnPropertyChanged();
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        private bool canSelect = true;
        [Ignore, JsonIgnore]
        public bool CanSelect
        {
            get { return canSelect; }
            set
            {
                if (canSelect != value)
                {
                    canSelect = value;
                    // Both flags announce ImgSource, though only Selected decides which image it
                    // returns.
                    OnPropertyChanged();
                    OnPropertyChanged("ImgSource");
                }
            }
        }

        [Ignore, JsonIgnore]
        public string ImgSource
        {
            get
            {
                if (Selected)
                {
                    return "Icon_m.png";
                }
                return "silhouette.png";
            }
        }
    }
}
