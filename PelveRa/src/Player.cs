/*
 * Holds a player and their play totals as a stored row. Each stored property sets IsDirty only
 * when its value actually changes, and PlayCount and LastPlayDate also raise change notices for
 * bound views. LastPlayDate is kept as a string column; LastPlayDateTime parses and writes it, and
 * LastPlayDateDisplayString shows it. Selected and ImgSource are view-only state, marked Ignore
 * and JsonIgnore so they are neither stored nor serialised.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using Newtonsoft.Json;

namespace PelveRa
{
    public class Player : Base
    {
        private string name;
        private string bggusername;
        private int bggid;
        private bool isMe;
        private int playCount;
        private string lastPlayDate;
        private bool selected;

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    IsDirty = true;
                }
            }
        }
        public string BGGUsername
        {
            get { return bggusername; }
            set
            {
                if (bggusername != value)
                {
                    bggusername = value;
                    IsDirty = true;
                }
            }
        }
        public int BGGID
        {
            get { return bggid; }
            set
            {
                if (bggid != value)
                {
                    bggid = value;
                    IsDirty = true;
                }
            }
        }
        public bool IsMe
        {
            get { return isMe; }
            set
            {
                if (isMe != value)
                {
                    isMe = value;
                    IsDirty = true;
                }
            }
        }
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
                    OnPropertyChanged("PlayCount");
                }
            }
        }
        public bool IsAnon { get; set; }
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
                    OnPropertyChanged("LastPlayDate");
                    // The display string is derived from this field, so it is announced too or
                    // bound labels would stay stale.
                    OnPropertyChanged("LastPlayDateDisplayString");
                }
            }
        }
        [JsonIgnore, Ignore]
        public string LastPlayDateDisplayString
        {
            get
            {
                // Shows the day without padding, the abbreviated month and a two-digit year; an
                // unparsable or empty date shows as the default DateTime.
                return LastPlayDateTime.ToString("d MMM yy");
            }
        }
        [JsonIgnore, Ignore]
        public DateTime LastPlayDateTime
        {
            get
            {
                DateTime dt;
                // Falls back to new DateTime(), year 1, instead of throwing when the stored text
                // is null or unreadable.
                if (DateTime.TryParse(LastPlayDate, out dt))
                {
                    return dt;
                }
                return new DateTime();
            }
            set
            {
                LastPlayDate = value.ToSQL();
            }
        }
        [JsonIgnore, Ignore]
        public bool Deleted { get; set; }

        public Player()
        {
        }

        public async Task Save()
        {
            // The blocking SaveItem call runs on a pool thread, and IsDirty is cleared only after
            // it finishes.
            await Task.Run(() =>
            {
                App.Database.SaveItem(this);
            });

            IsDirty = false;
        }
        public async Task Delete()
        {
            // Set before the awaited delete, so code holding this instance can see it is gone
            // while the delete is still running.
            Deleted = true;
            await App.Database.DeleteItemAsync(this);
        }

        public override string ToString()
        {
            return Name;
        }

        [JsonIgnore, Ignore]
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (value != selected)
                {
                    selected = value;
                    OnPropertyChanged("Selected");
                    // ImgSource depends only on Selected, so its notice is raised alongside.
                    OnPropertyChanged("ImgSource");
                }
            }
        }
        [JsonIgnore, Ignore]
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
