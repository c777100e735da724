/*
 * Stores one participant's entry in a play as a Realm object: links to a play and a player, plus
 * order, score, finish place, rating, colour, text and flag values. Each property reads and writes
 * its backing field while the object is unmanaged, raising a change notification on write. Once
 * IsManaged is true, the property reads and writes the stored column instead. When the object is
 * added to a Realm, the nested helper's CopyToRealm moves the backing-field values into the stored
 * columns, adding the linked play and player first. The helper reports no primary key for this
 * type.
 */
namespace PelveRa.ScorePal
{
    using System;
    using PropertyChanged;
    using Realms;
    using Realms.Weaving;

    /// <summary>
    /// WovenAttribute points Realm at the nested RealmHelper, which creates instances and copies
    /// unmanaged values in. PreserveAttribute with AllMembers keeps members that are reached only
    /// by reflection from being removed by a linker.
    /// </summary>
    [Realms.PreserveAttribute(AllMembers = true)]
    [global::Realms.WovenAttribute(typeof(PlayParticipantsRealm.RealmHelper))]
    public class PlayParticipantsRealm : global::Realms.RealmObject
    { 
        /// <summary>
        /// The backing fields hold data only while the object is unmanaged. After the object is
        /// added, the properties bypass them, and the fields keep their pre-add values rather than
        /// the stored ones, so read through the properties.
        /// </summary>
        private PlayRealm _Play;
        private PlayerRealm _Player;
        private long _Order;
        private double _Score;
        private long _FinishPlace;
        private bool _IsWinner;
        private long _Rating;
        private bool _IsEnabled;
        private bool _IsEliminated;
        private long _EliminatedOrder;
        private long _Color;
        private string _TeamOrColor;
        private string _BggRating;
        private bool _IsNew;

        #region Properties
        /// <summary>
        /// The MapTo name is the stored column name and must match the string passed to GetValue
        /// and SetValue below; renaming the C# property does not rename the column. DoNotNotify
        /// stops the PropertyChanged library from adding its own notification, so the explicit
        /// RaisePropertyChanged call is the only notification.
        /// </summary>
        [MapTo("play")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public PlayRealm Play
        {
            get
            {
                // On a managed object the value comes from the Realm as an object and is cast to
                // the property type; an unmanaged object returns its field.
                if (IsManaged)
                    return (global::PelveRa.ScorePal.PlayRealm)this.GetValue("play");
                return this._Play;
            }
            set
            {
                // Unmanaged write: the value goes into the field and the notification uses the C#
                // property name, not the column name. The early return keeps SetValue, which needs
                // a Realm, from being reached.
                if (!IsManaged)
                {
                    this._Play = value;
                    this.RaisePropertyChanged("Play");
                    return;
                }
                // As with any Realm write, this managed path is expected to run inside a write
                // transaction on the object's Realm.
                this.SetValue("play", value);
            }
        }
        
        /// <summary>
        /// Works the same way as Play: a reference to another Realm object, null when no player is
        /// linked.
        /// </summary>
        [MapTo("player")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public PlayerRealm Player
        {
            get
            {
                if (IsManaged)
                    return (global::PelveRa.ScorePal.PlayerRealm)this.GetValue("player");
                return this._Player;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Player = value;
                    this.RaisePropertyChanged("Player");
                    return;
                }
                this.SetValue("player", value);
            }
        }
        
        [MapTo("order")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long Order
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("order");
                return this._Order;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Order = value;
                    this.RaisePropertyChanged("Order");
                    return;
                }
                this.SetValue("order", value);
            }
        }
        
        /// <summary>
        /// Score is the only floating-point field here, so its skip check in CopyToRealm compares
        /// against 0d rather than 0.
        /// </summary>
        [MapTo("score")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public double Score
        {
            get
            {
                if (IsManaged)
                    return (double)this.GetValue("score");
                return this._Score;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Score = value;
                    this.RaisePropertyChanged("Score");
                    return;
                }
                this.SetValue("score", value);
            }
        }
        
        [MapTo("finishPlace")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long FinishPlace
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("finishPlace");
                return this._FinishPlace;
            }
            set
            {
                if (!IsManaged)
                {
                    this._FinishPlace = value;
                    this.RaisePropertyChanged("FinishPlace");
                    return;
                }
                this.SetValue("finishPlace", value);
            }
        }
        
        /// <summary>
        /// Every bool property defaults to false on an unmanaged object, which is also the value
        /// CopyToRealm treats as default.
        /// </summary>
        [MapTo("isWinner")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsWinner
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isWinner");
                return this._IsWinner;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsWinner = value;
                    this.RaisePropertyChanged("IsWinner");
                    return;
                }
                this.SetValue("isWinner", value);
            }
        }
        
        [MapTo("rating")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long Rating
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("rating");
                return this._Rating;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Rating = value;
                    this.RaisePropertyChanged("Rating");
                    return;
                }
                this.SetValue("rating", value);
            }
        }
        
        [MapTo("isEnabled")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsEnabled
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isEnabled");
                return this._IsEnabled;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsEnabled = value;
                    this.RaisePropertyChanged("IsEnabled");
                    return;
                }
                this.SetValue("isEnabled", value);
            }
        }
        
        [MapTo("isEliminated")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsEliminated
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isEliminated");
                return this._IsEliminated;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsEliminated = value;
                    this.RaisePropertyChanged("IsEliminated");
                    return;
                }
                this.SetValue("isEliminated", value);
            }
        }
        
        [MapTo("eliminatedOrder")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long EliminatedOrder
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("eliminatedOrder");
                return this._EliminatedOrder;
            }
            set
            {
                if (!IsManaged)
                {
                    this._EliminatedOrder = value;
                    this.RaisePropertyChanged("EliminatedOrder");
                    return;
                }
                this.SetValue("eliminatedOrder", value);
            }
        }
        
        [MapTo("color")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long Color
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("color");
                return this._Color;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Color = value;
                    this.RaisePropertyChanged("Color");
                    return;
                }
                this.SetValue("color", value);
            }
        }
        
        /// <summary>
        /// Both string properties default to null on an unmanaged object, and null is what
        /// CopyToRealm treats as the default to skip.
        /// </summary>
        [MapTo("teamOrColor")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string TeamOrColor
        {
            get
            {
                if (IsManaged)
                    return (string)this.GetValue("teamOrColor");
                return this._TeamOrColor;
            }
            set
            {
                if (!IsManaged)
                {
                    this._TeamOrColor = value;
                    this.RaisePropertyChanged("TeamOrColor");
                    return;
                }
                this.SetValue("teamOrColor", value);
            }
        }
        
        [MapTo("bggRating")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string BggRating
        {
            get
            {
                if (IsManaged)
                    return (string)this.GetValue("bggRating");
                return this._BggRating;
            }
            set
            {
                if (!IsManaged)
                {
                    this._BggRating = value;
                    this.RaisePropertyChanged("BggRating");
                    return;
                }
                this.SetValue("bggRating", value);
            }
        }
        
        [MapTo("isNew")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsNew
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isNew");
                return this._IsNew;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsNew = value;
                    this.RaisePropertyChanged("IsNew");
                    return;
                }
                this.SetValue("isNew", value);
            }
        }
        #endregion

        /// <summary>
        /// CreateInstance in the helper uses this parameterless constructor, so it must stay public
        /// and take no arguments.
        /// </summary>
        [Realms.PreserveAttribute]
        public PlayParticipantsRealm()
        {
        }

        /// <summary>
        /// Realm calls this helper, named by WovenAttribute, to build instances of this type and to
        /// move an unmanaged object's values into storage.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            [Realms.PreserveAttribute]
            public RealmHelper()
            {
            }

            public RealmObjectBase CreateInstance()
            {
                // Returns a fresh instance with every field at its type default.
                return new PlayParticipantsRealm();
            }

            [Realms.PreserveAttribute]
            public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
            {
                // By the time this runs the object is managed, so each property setter below goes
                // to SetValue while the underscore fields still hold the unmanaged values. Reading
                // fields and writing properties is what moves the data across.
                var participant = (PlayParticipantsRealm)instance;

                // The linked play is added first, with the update flag passed through, so the
                // reference assigned next points at an object in this Realm. The assignment itself
                // runs even when the field is null, so the link is written regardless of
                // skipDefaults.
                if (participant._Play != null)
                    participant.Realm.Add(participant._Play, update);
                participant.Play = participant._Play;

                if (participant._Player != null)
                    participant.Realm.Add(participant._Player, update);
                participant.Player = participant._Player;

                // With skipDefaults true, a field at its type default is not written. For example,
                // _Order of 0 is skipped and the column keeps its stored value, while _Order of 3
                // is written. With skipDefaults false, every value is written.
                if (!skipDefaults || participant._Order != 0)
                    participant.Order = participant._Order;
                if (!skipDefaults || participant._Score != 0d)
                    participant.Score = participant._Score;
                if (!skipDefaults || participant._FinishPlace != 0)
                    participant.FinishPlace = participant._FinishPlace;
                // For bools the default is false, so under skipDefaults only a true value is
                // written and a false one is skipped.
                if (!skipDefaults || participant._IsWinner)
                    participant.IsWinner = participant._IsWinner;
                if (!skipDefaults || participant._Rating != 0)
                    participant.Rating = participant._Rating;
                if (!skipDefaults || participant._IsEnabled)
                    participant.IsEnabled = participant._IsEnabled;
                if (!skipDefaults || participant._IsEliminated)
                    participant.IsEliminated = participant._IsEliminated;
                if (!skipDefaults || participant._EliminatedOrder != 0)
                    participant.EliminatedOrder = participant._EliminatedOrder;
                if (!skipDefaults || participant._Color != 0)
                    participant.Color = participant._Color;
                // For strings the default is null, so under skipDefaults a null field is not
                // written.
                if (!skipDefaults || participant._TeamOrColor != null)
                    participant.TeamOrColor = participant._TeamOrColor;
                if (!skipDefaults || participant._BggRating != null)
                    participant.BggRating = participant._BggRating;
                if (!skipDefaults || participant._IsNew)
                    participant.IsNew = participant._IsNew;
            }

            [Realms.PreserveAttribute]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                // Returning false with a null value reports that this type has no primary key, so
                // Realm has no key to match this object against existing rows.
                value = null;
                return false;
            }
        }
    }
}
