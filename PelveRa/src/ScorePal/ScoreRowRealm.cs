/*
 * Stores one row of a score table in Realm. The row links up to its table and to a game round,
 * holds its cells in a list and keeps a type as a raw long code.
 */
using System;
using System.Collections.Generic;
using Realms;
using PropertyChanged;

namespace PelveRa.ScorePal
{
    public class ScoreRowRealm : RealmObject
    {   
        /// <summary>
        /// This table link is a separate field from ScoreTableRealm.ListScoreRows, so both
        /// directions must be set together when a row is created.
        /// </summary>
        [MapTo("scoreTable")]
        [DoNotNotify]
        public ScoreTableRealm ScoreTable
        {
            get => IsManaged ? (ScoreTableRealm)GetValue("scoreTable") : _ScoreTable;
            set
            {
                if (!IsManaged)
                {
                    _ScoreTable = value;
                    RaisePropertyChanged(nameof(ScoreTable));
                }
                else SetValue("scoreTable", value);
            }
        }
        private ScoreTableRealm _ScoreTable;

        [MapTo("gameRound")]
        [DoNotNotify]
        public GameRoundsRealm GameRound
        {
            get => IsManaged ? (GameRoundsRealm)GetValue("gameRound") : _GameRound;
            set
            {
                if (!IsManaged)
                {
                    _GameRound = value;
                    RaisePropertyChanged(nameof(GameRound));
                }
                else SetValue("gameRound", value);
            }
        }
        private GameRoundsRealm _GameRound;

        [MapTo("listScoreCells")]
        public IList<ScoreCellRealm> ListScoreCells { get { return _ListScoreCells ?? (_ListScoreCells = GetListValue<ScoreCellRealm>("listScoreCells")); } }
        private IList<ScoreCellRealm> _ListScoreCells;
        
        [MapTo("type")]
        [DoNotNotify]
        public long Type
        {
            get => IsManaged ? (long)GetValue("type") : _Type;
            set
            {
                if (!IsManaged)
                {
                    _Type = value;
                    RaisePropertyChanged(nameof(Type));
                }
                else SetValue("type", value);
            }
        }
        private long _Type;
    }
}
