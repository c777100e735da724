/*
 * Stores one recorded play as a Realm object keyed by a long Id. It holds links to a game, a score
 * table and a location, two lists of participant entries, and numeric, text and flag values.
 * Scalar and link properties use the backing field while unmanaged and the stored column once
 * managed; the two list properties have no setter and fetch their list once, then cache it. When
 * the play is added, the nested helper hands the Id over through TryGetPrimaryKeyValue.
 * CopyToRealm then copies the remaining values, adds linked objects, and moves the unmanaged list
 * contents into the managed lists.
 */
namespace PelveRa.ScorePal
{
    using System;
    using System.Collections.Generic;
    using PropertyChanged;
    using Realms;
    using Realms.Weaving;

    /// <summary>
    /// As with the participant type, WovenAttribute ties this class to its nested RealmHelper, and
    /// PreserveAttribute keeps reflected members from being removed by a linker.
    /// </summary>
    [Realms.PreserveAttribute(AllMembers = true)]
    [global::Realms.WovenAttribute(typeof(PlayRealm.RealmHelper))]
    public class PlayRealm : global::Realms.RealmObject
    { 
        /// <summary>
        /// Scalar and link fields are used only while unmanaged. The two list fields instead cache
        /// whatever GetListValue returned: first the list for the unmanaged object, then, after
        /// CopyToRealm clears them, the managed list.
        /// </summary>
        private long _Id;
        private long _BggID;
        private GameRealm _Game;
        private ScoreTableRealm _ScoreTable;
        private string _Name;
        private LocationRealm _Location;
        private long _ParticipantsCount;
        private IList<PlayParticipantsRealm> _ListParticipants;
        private IList<PlayParticipantsRealm> _ListWinners;
        private long _DateLong;
        private string _DateString;
        private long _FunLevel;
        private long _Duration;
        private bool _IsFinished;
        private string _Comment;
        private bool _BggImported;
        private long _BggSynced;
        private long _BggIdPairingAttempts;
        private bool _IsIgnoredFromStats;

        #region Properties
        /// <summary>
        /// Id is the primary key. Its managed setter calls SetValueUnique, the Realm call for key
        /// columns, instead of SetValue.
        /// </summary>
        [PrimaryKey]
        [MapTo("id")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long Id
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("id");
                return this._Id;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Id = value;
                    this.RaisePropertyChanged("Id");
                    return;
                }
                // Changing the key of a managed play goes through this key-specific call rather
                // than the ordinary column write used by the other properties.
                this.SetValueUnique("id", value);
            }
        }
        
        [MapTo("bggID")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long BggID
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("bggID");
                return this._BggID;
            }
            set
            {
                if (!IsManaged)
                {
                    this._BggID = value;
                    this.RaisePropertyChanged("BggID");
                    return;
                }
                this.SetValue("bggID", value);
            }
        }
        
        /// <summary>
        /// Game, ScoreTable and Location are links to other Realm objects; each is null when
        /// nothing is linked, and CopyToRealm adds a non-null one to the Realm before linking it.
        /// </summary>
        [MapTo("game")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public GameRealm Game
        {
            get
            {
                if (IsManaged)
                    return (global::PelveRa.ScorePal.GameRealm)this.GetValue("game");
                return this._Game;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Game = value;
                    this.RaisePropertyChanged("Game");
                    return;
                }
                this.SetValue("game", value);
            }
        }
        
        [MapTo("scoreTable")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public ScoreTableRealm ScoreTable
        {
            get
            {
                if (IsManaged)
                    return (global::PelveRa.ScorePal.ScoreTableRealm)this.GetValue("scoreTable");
                return this._ScoreTable;
            }
            set
            {
                if (!IsManaged)
                {
                    this._ScoreTable = value;
                    this.RaisePropertyChanged("ScoreTable");
                    return;
                }
                this.SetValue("scoreTable", value);
            }
        }
        
        [MapTo("name")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string Name
        {
            get
            {
                if (IsManaged)
                    return (string)this.GetValue("name");
                return this._Name;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Name = value;
                    this.RaisePropertyChanged("Name");
                    return;
                }
                this.SetValue("name", value);
            }
        }
        
        [MapTo("location")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public LocationRealm Location
        {
            get
            {
                if (IsManaged)
                    return (global::PelveRa.ScorePal.LocationRealm)this.GetValue("location");
                return this._Location;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Location = value;
                    this.RaisePropertyChanged("Location");
                    return;
                }
                this.SetValue("location", value);
            }
        }
        
        /// <summary>
        /// ParticipantsCount is a separate stored number; nothing in this class updates it when
        /// ListParticipants changes, so callers keep the two in step.
        /// </summary>
        [MapTo("participantsCount")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long ParticipantsCount
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("participantsCount");
                return this._ParticipantsCount;
            }
            set
            {
                if (!IsManaged)
                {
                    this._ParticipantsCount = value;
                    this.RaisePropertyChanged("ParticipantsCount");
                    return;
                }
                this.SetValue("participantsCount", value);
            }
        }
        
        /// <summary>
        /// There is no setter: callers change the contents through the returned list. The first
        /// call fetches the list with GetListValue and caches it in the field, and later calls
        /// return that same list until CopyToRealm clears the field.
        /// </summary>
        [MapTo("listParticipants")]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public IList<PlayParticipantsRealm> ListParticipants
        {
            get
            {
                if (_ListParticipants == null)
                    _ListParticipants = this.GetListValue<global::PelveRa.ScorePal.PlayParticipantsRealm>("listParticipants");
                return _ListParticipants;
            }
        }
        
        /// <summary>
        /// Holds the same element type as ListParticipants, but nothing in this class ties the two
        /// lists together, so keeping winners among the participants is up to callers.
        /// </summary>
        [MapTo("listWinners")]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public IList<PlayParticipantsRealm> ListWinners
        {
            get
            {
                if (_ListWinners == null)
                    _ListWinners = this.GetListValue<global::PelveRa.ScorePal.PlayParticipantsRealm>("listWinners");
                return _ListWinners;
            }
        }
        
        /// <summary>
        /// DateLong and DateString are separate columns written independently; nothing here derives
        /// one from the other.
        /// </summary>
        [MapTo("dateLong")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long DateLong
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("dateLong");
                return this._DateLong;
            }
            set
            {
                if (!IsManaged)
                {
                    this._DateLong = value;
                    this.RaisePropertyChanged("DateLong");
                    return;
                }
                this.SetValue("dateLong", value);
            }
        }
        
        [MapTo("dateString")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string DateString
        {
            get
            {
                if (IsManaged)
                    return (string)this.GetValue("dateString");
                return this._DateString;
            }
            set
            {
                if (!IsManaged)
                {
                    this._DateString = value;
                    this.RaisePropertyChanged("DateString");
                    return;
                }
                this.SetValue("dateString", value);
            }
        }
        
        [MapTo("funLevel")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long FunLevel
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("funLevel");
                return this._FunLevel;
            }
            set
            {
                if (!IsManaged)
                {
                    this._FunLevel = value;
                    this.RaisePropertyChanged("FunLevel");
                    return;
                }
                this.SetValue("funLevel", value);
            }
        }
        
        [MapTo("duration")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long Duration
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("duration");
                return this._Duration;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Duration = value;
                    this.RaisePropertyChanged("Duration");
                    return;
                }
                this.SetValue("duration", value);
            }
        }
        
        [MapTo("isFinished")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsFinished
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isFinished");
                return this._IsFinished;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsFinished = value;
                    this.RaisePropertyChanged("IsFinished");
                    return;
                }
                this.SetValue("isFinished", value);
            }
        }
        
        [MapTo("comment")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string Comment
        {
            get
            {
                if (IsManaged)
                    return (string)this.GetValue("comment");
                return this._Comment;
            }
            set
            {
                if (!IsManaged)
                {
                    this._Comment = value;
                    this.RaisePropertyChanged("Comment");
                    return;
                }
                this.SetValue("comment", value);
            }
        }
        
        [MapTo("bggImported")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool BggImported
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("bggImported");
                return this._BggImported;
            }
            set
            {
                if (!IsManaged)
                {
                    this._BggImported = value;
                    this.RaisePropertyChanged("BggImported");
                    return;
                }
                this.SetValue("bggImported", value);
            }
        }
        
        [MapTo("bggSynced")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long BggSynced
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("bggSynced");
                return this._BggSynced;
            }
            set
            {
                if (!IsManaged)
                {
                    this._BggSynced = value;
                    this.RaisePropertyChanged("BggSynced");
                    return;
                }
                this.SetValue("bggSynced", value);
            }
        }
        
        [MapTo("bggIdPairingAttempts")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public long BggIdPairingAttempts
        {
            get
            {
                if (IsManaged)
                    return (long)this.GetValue("bggIdPairingAttempts");
                return this._BggIdPairingAttempts;
            }
            set
            {
                if (!IsManaged)
                {
                    this._BggIdPairingAttempts = value;
                    this.RaisePropertyChanged("BggIdPairingAttempts");
                    return;
                }
                this.SetValue("bggIdPairingAttempts", value);
            }
        }
        
        /// <summary>
        /// Like the other flags, this defaults to false on an unmanaged play and is written by
        /// CopyToRealm under skipDefaults only when true.
        /// </summary>
        [MapTo("isIgnoredFromStats")]
        [DoNotNotify]
        [Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool IsIgnoredFromStats
        {
            get
            {
                if (IsManaged)
                    return (global::System.Boolean)this.GetValue("isIgnoredFromStats");
                return this._IsIgnoredFromStats;
            }
            set
            {
                if (!IsManaged)
                {
                    this._IsIgnoredFromStats = value;
                    this.RaisePropertyChanged("IsIgnoredFromStats");
                    return;
                }
                this.SetValue("isIgnoredFromStats", value);
            }
        }
        #endregion

        /// <summary>
        /// CreateInstance in the helper relies on this public parameterless constructor.
        /// </summary>
        [Realms.PreserveAttribute]
        public PlayRealm()
        {
        }

        private class RealmHelper : IRealmObjectHelper
        {
            [Realms.PreserveAttribute]
            public RealmHelper()
            {
            }

            public RealmObjectBase CreateInstance()
            {
                // Returns a fresh, unmanaged play with every field at its default and no list
                // fetched yet.
                return new PlayRealm();
            }

            [Realms.PreserveAttribute]
            public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
            {
                // Id is left out of this copy because its value is handed over through
                // TryGetPrimaryKeyValue. Every other property setter used below writes to storage,
                // since the object is already managed.
                var play = (PlayRealm)instance;

                // Under skipDefaults a BggID of 0 is not written; any other value, or any value
                // when skipDefaults is false, is.
                if (!skipDefaults || play._BggID != 0)
                    play.BggID = play._BggID;

                // Each link is handled in two steps: a non-null target is added to the Realm with
                // the update flag passed through, then the link is assigned even when null, so
                // links ignore skipDefaults.
                if (play._Game != null)
                    play.Realm.Add(play._Game, update);
                play.Game = play._Game;

                if (play._ScoreTable != null)
                    play.Realm.Add(play._ScoreTable, update);
                play.ScoreTable = play._ScoreTable;

                // Strings are skipped under skipDefaults only when null.
                if (!skipDefaults || play._Name != null)
                    play.Name = play._Name;

                if (play._Location != null)
                    play.Realm.Add(play._Location, update);
                play.Location = play._Location;

                // Numeric fields follow the same rule: a value of 0 is skipped under skipDefaults
                // and written otherwise.
                if (!skipDefaults || play._ParticipantsCount != 0)
                    play.ParticipantsCount = play._ParticipantsCount;
                if (!skipDefaults || play._DateLong != 0)
                    play.DateLong = play._DateLong;
                if (!skipDefaults || play._DateString != null)
                    play.DateString = play._DateString;
                if (!skipDefaults || play._FunLevel != 0)
                    play.FunLevel = play._FunLevel;
                if (!skipDefaults || play._Duration != 0)
                    play.Duration = play._Duration;
                // Bool fields are written under skipDefaults only when true.
                if (!skipDefaults || play._IsFinished)
                    play.IsFinished = play._IsFinished;
                if (!skipDefaults || play._Comment != null)
                    play.Comment = play._Comment;
                if (!skipDefaults || play._BggImported)
                    play.BggImported = play._BggImported;
                if (!skipDefaults || play._BggSynced != 0)
                    play.BggSynced = play._BggSynced;
                if (!skipDefaults || play._BggIdPairingAttempts != 0)
                    play.BggIdPairingAttempts = play._BggIdPairingAttempts;
                if (!skipDefaults || play._IsIgnoredFromStats)
                    play.IsIgnoredFromStats = play._IsIgnoredFromStats;

                // The unmanaged list is saved and the cache is cleared so that the
                // ListParticipants getter below calls GetListValue on the now-managed object and
                // returns the Realm list. Without clearing it, the getter would return the cached
                // unmanaged list and the items would be copied into themselves.
                var unmanagedParticipants = play._ListParticipants;
                play._ListParticipants = null;
                // PopulateCollection adds each item of the saved list to the managed list, passing
                // update and skipDefaults along. Each participant then goes through its own
                // helper, which adds its linked play and player.
                Realms.CollectionExtensions.PopulateCollection<PlayParticipantsRealm>(unmanagedParticipants, play.ListParticipants, update, skipDefaults);

                // Winners get the same save, clear and populate sequence, and the order matters in
                // the same way: the cache must be cleared before the getter is read.
                var unmanagedWinners = play._ListWinners;
                play._ListWinners = null;
                Realms.CollectionExtensions.PopulateCollection<PlayParticipantsRealm>(unmanagedWinners, play.ListWinners, update, skipDefaults);
            }

            [Realms.PreserveAttribute]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                // This is called with the play still unmanaged, so play.Id reads _Id. For example,
                // _Id 42 yields key 42 and true. An Id left at 0 is also a key, shared by every
                // play whose Id was never set.
                var play = (PlayRealm)instance;
                value = play.Id;
                // Returning true tells Realm this type has a primary key, and value carries it.
                return true;
            }
        }
    }
}
