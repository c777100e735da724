/*
 * Common base for stored records, providing an auto-increment SQLite key, a UUID that is never
 * empty, an unpersisted dirty flag and property-change notification.
 */
using SQLite;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelveRa
{
    public abstract class Base : INotifyPropertyChanged
    {
        private Guid _uuid;

        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [SQLite.Ignore, Newtonsoft.Json.JsonIgnore]
        public bool IsDirty { get; set; }


        /// <summary>
        /// A Guid is created on first read if none was set, and assigning Guid.Empty also produces
        /// a fresh one, so the value read is never empty.
        /// </summary>
        public Guid UUID
        {
            get
            {
                if (_uuid == Guid.Empty)
                    _uuid = Guid.NewGuid();
                return _uuid;
            }
            set
            {
                if (value == Guid.Empty)
                    value = Guid.NewGuid();
                if (_uuid != value)
                    _uuid = value;
            }
        }

        public Base() { }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
