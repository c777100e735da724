/*
 * Defines a persisted place record with a name, a play count and a last-played date. Its setters
 * raise change notifications and set IsDirty only when the value actually changes. The date is
 * stored as a string and exposed as a DateTime. Save and Delete go through App.Database.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Threading.Tasks;

namespace PelveRa
{
    public class Location : Base
    {
        #region private variables
        string name;
        int playCount;
        string lastPlayDate;
        #endregion

        #region public properties
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged(nameof(Name));
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Not serialised to JSON, but still a stored column.
        /// </summary>
        [JsonIgnore]
        public int PlayCount
        {
            get { return playCount; }
            set
            {
                if (playCount != value)
                {
                    playCount = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(PlayCount));
                }
            }
        }
        [JsonIgnore]
        public string LastPlayDate
        {
            get { return lastPlayDate; }
            set
            {
                if (lastPlayDate != value)
                {
                    lastPlayDate = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(LastPlayDate));
                    // LastPlayDateTime is derived from this string, so its change is raised too.
                    OnPropertyChanged(nameof(LastPlayDateTime));
                }
            }
        }
        [Ignore, JsonIgnore]
        public string LastPlayDateDisplayString => LastPlayDateTime.ToString("d MMM yy");
        [Ignore, JsonIgnore]
        public DateTime LastPlayDateTime
        {
            // An empty or unparseable string yields DateTime(0), the minimum date, instead of
            // throwing.
            get
            {
                if (DateTime.TryParse(LastPlayDate, out DateTime dt))
                    return dt;
                else
                    return new DateTime(0);
            }
            set
            {
                // Writes through the string property, so the dirty flag and both notifications
                // still fire.
                LastPlayDate = value.ToSQL();
            }
        }
        #endregion

        #region constructor
        public Location()
        {

        }
        #endregion

        #region public methods
        public async Task Save()
        {
            // The save runs on a thread-pool task, and IsDirty is cleared only after it completes.
            await Task.Run(new Action(() =>
            {
                App.Database.SaveItem(this);
            }));
            IsDirty = false;
        }

        public async Task Delete()
        {
            await App.Database.DeleteItemAsync(this);
        }
        #endregion

        #region overrides
        public override string ToString()
        {
            return Name;
        }
        #endregion
    }
}
