/*
 * Stores one cell of a score grid in Realm: a link to its player, a link back to its row, the
 * entered text and an enabled flag. Each property uses Realm accessors once the object is managed,
 * and before that uses its backing field and raises PropertyChanged by hand.
 */
using Realms;
using PropertyChanged;

namespace PelveRa.ScorePal
{
    public class ScoreCellRealm : RealmObject
    {   
        [MapTo("player")]
        [DoNotNotify]
        public PlayerRealm Player
        {
            get => IsManaged ? (PlayerRealm)GetValue("player") : _Player;
            set
            {
                if (!IsManaged)
                {
                    _Player = value;
                    RaisePropertyChanged(nameof(Player));
                }
                else SetValue("player", value);
            }
        }
        private PlayerRealm _Player;

        [MapTo("scoreRow")]
        [DoNotNotify]
        public ScoreRowRealm ScoreRow
        {
            get => IsManaged ? (ScoreRowRealm)GetValue("scoreRow") : _ScoreRow;
            set
            {
                if (!IsManaged)
                {
                    _ScoreRow = value;
                    RaisePropertyChanged(nameof(ScoreRow));
                }
                else SetValue("scoreRow", value);
            }
        }
        private ScoreRowRealm _ScoreRow;
        
        [MapTo("value")]
        [DoNotNotify]
        public string Value
        {
            get => IsManaged ? (string)GetValue("value") : _Value;
            set
            {
                if (!IsManaged)
                {
                    _Value = value;
                    RaisePropertyChanged(nameof(Value));
                }
                else SetValue("value", value);
            }
        }
        private string _Value;

        /// <summary>
        /// A plain flag that defaults to false on a new unmanaged cell.
        /// </summary>
        [MapTo("isEnabled")]
        [DoNotNotify]
        public bool IsEnabled
        {
            get => IsManaged ? (bool)GetValue("isEnabled") : _IsEnabled;
            set
            {
                if (!IsManaged)
                {
                    _IsEnabled = value;
                    RaisePropertyChanged(nameof(IsEnabled));
                }
                else SetValue("isEnabled", value);
            }
        }
        private bool _IsEnabled;
    }
}
