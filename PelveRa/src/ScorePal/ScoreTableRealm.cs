/*
 * Stores a named score table in Realm that belongs to one play and owns an ordered list of rows,
 * each row in turn holding its cells.
 */
using System.Collections.Generic;
using Realms;
using PropertyChanged;

namespace PelveRa.ScorePal
{
    public class ScoreTableRealm : RealmObject
    {   
        [MapTo("listScoreRows")]
        public IList<ScoreRowRealm> ListScoreRows { get { return _ListScoreRows ?? (_ListScoreRows = GetListValue<ScoreRowRealm>("listScoreRows")); } }
        private IList<ScoreRowRealm> _ListScoreRows;

        [MapTo("play")]
        [DoNotNotify]
        public PlayRealm Play
        {
            get => IsManaged ? (PlayRealm)GetValue("play") : _Play;
            set
            {
                if (!IsManaged)
                {
                    _Play = value;
                    RaisePropertyChanged(nameof(Play));
                }
                else SetValue("play", value);
            }
        }
        private PlayRealm _Play;
        
        /// <summary>
        /// The name is plain text that stays null on an unmanaged table until it is set.
        /// </summary>
        [MapTo("name")]
        [DoNotNotify]
        public string Name
        {
            get => IsManaged ? (string)GetValue("name") : _Name;
            set
            {
                if (!IsManaged)
                {
                    _Name = value;
                    RaisePropertyChanged(nameof(Name));
                }
                else SetValue("name", value);
            }
        }
        private string _Name;
    }
}
