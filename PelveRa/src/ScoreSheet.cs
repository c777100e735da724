/*
 * Describes how a game is scored: points on or off, co-op, a shared single score, the win
 * condition, how rounds combine, and an ordered list of named rounds. Setters keep linked flags
 * consistent, mark the sheet dirty and raise change notices for dependent properties. Rounds are
 * kept out of the sheet's own table row: LoadData reads them by the sheet's ID, Save writes the
 * sheet and then each round, and Delete removes the rounds before the sheet. IsSuitable checks
 * whether this sheet can stand in for another.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace PelveRa
{
    public class ScoreSheet : Base
    {
        #region START
        public ScoreSheet()
        {
            name = "Base";
            Rounds = new ObservableCollection<Round>();
        }

        public ScoreSheet(string name)
        {
            this.name = name;
            Rounds = new ObservableCollection<Round>();
        }

        string name;
        [JsonIgnore]
		public bool InitialIsCoop;
		bool singleScore;
		bool isCoop;
		bool hasPoints = true;
		bool hasStartPlayer = true;
		int winCondition = ((int)enWinCondition.HighestScore);

		public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name != value)
                {
                    name = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public bool HasPoints
        {
            // Any round turns points on, whatever the stored flag says: hasPoints false with two
            // rounds still reads true. The setter compares against the stored flag only.
            get { return hasPoints || (HasRounds && Rounds.Count > 0); }
            set
            {
                if (hasPoints != value)
				{
                    hasPoints = value;
                    // Turning points on leaves any win condition other than Manual as it is;
                    // turning them off forces Manual and clears the single score, because a single
                    // score needs points.
                    if (hasPoints && WinConditionEnum == enWinCondition.Manual)
						WinConditionEnum = enWinCondition.HighestScore;
                    else if (!hasPoints)
                    {
						WinConditionEnum = enWinCondition.Manual;
						SingleScore = false;
					}
					OnPropertyChanged(nameof(HasPoints));
					OnPropertyChanged(nameof(WinCondition));
					OnPropertyChanged(nameof(CanBeSingleScore));					
					IsDirty = true;
                }
            }
        }
        [JsonIgnore]
        [SQLite.Ignore]
        public bool HasRounds { get { return !Rounds.IsNullOrEmpty(); } }
        public bool HasStartPlayer
        {
            get { return hasStartPlayer; }
            set
            {
                if (hasStartPlayer != value)
                {
                    hasStartPlayer = value;
					OnPropertyChanged(nameof(HasStartPlayer));
					IsDirty = true;
				}
            }
        }
        [JsonIgnore]
		[SQLite.Ignore]
		public bool CanBeSingleScore
        {
            get
            {
				// A shared single score needs both points and co-op play.
				return HasPoints && IsCoop;
			}
		}

		[JsonIgnore]
		[SQLite.Ignore]
		public bool ShowWinStats
		{
			get
			{
				return WinConditionEnum != enWinCondition.NoWinner;
			}
		}
		public bool SingleScore
        {
            get { return singleScore; }
            set 
            {
                if (singleScore != value)
                {
                    singleScore = value;
                    IsDirty = true;
					OnPropertyChanged(nameof(SingleScore));
				}
            }
        }
        public int WinCondition
        {
            get { return winCondition; }
            set
            {
                if (winCondition != value)
                {
                    winCondition = value;
					OnPropertyChanged(nameof(WinCondition));
					IsDirty = true;
				}
            }
        }
        [JsonIgnore]
        [SQLite.Ignore]
        public enWinCondition WinConditionEnum
        {
            get
            {
                // The stored number is parsed through its text, so 2 becomes LowestScore.
                return (enWinCondition)Enum.Parse(typeof(enWinCondition), WinCondition.ToString(), true);
            }
            set
            {
                WinCondition = (int)value;
            }
        }
        /// <summary>
        /// Unlike the other settings, this one neither marks the sheet dirty nor raises a change
        /// notice.
        /// </summary>
        public int RoundScore { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public enRoundScore RoundScoreEnum
        {
            get
            {
                return (enRoundScore)Enum.Parse(typeof(enRoundScore), RoundScore.ToString(), true);
            }
            set
            {
                RoundScore = (int)value;
            }
        }
		public bool IsCoop
        {
            get { return isCoop; }
            set 
            {
                if (isCoop != value)
                {
                    isCoop = value;
                    // Clearing co-op also clears the single score, which marks the sheet dirty in
                    // its own setter.
                    if (!isCoop) SingleScore = false;
                    IsDirty = true;
					OnPropertyChanged(nameof(IsCoop));
					OnPropertyChanged(nameof(CanBeSingleScore));
				}
            }
        }
        public bool UseTeams { get; set; }
        [SQLite.Ignore]
        public ObservableCollection<Round> Rounds { get; set; }

		/// <summary>
		/// Json.NET calls this by naming convention, so Rounds is left out of the JSON when it is
		/// null or empty.
		/// </summary>
		public bool ShouldSerializeRounds()
		{
            return !Rounds.IsNullOrEmpty();
		}
        [JsonIgnore]
        public int GameID { get; set; }
        #endregion

        #region EXTENDED CLASSES
		// add a new round to the list
		// if name is empty, automatically give it a name
		// if colour is not empty use this colour
		public Round AddRound(string name = "", Color? colour = null)
        {
            if (Rounds == null)
                Rounds = new ObservableCollection<Round>();

            if (string.IsNullOrEmpty(name))
                name = "Rnd " + (Rounds.Count + 1).ToString(); 

            // The sheet's ID is stamped now; Save stamps it again, so rounds added before the
            // first save are linked as well.
            Round r = new Round { Name = name, ScoreSheetID = this.ID };

            // The Round colour setter fades the colour to 0.4 of its alpha before storing it.
            if (colour != null)
                r.Color = colour.Value;

			Rounds.Add(r);

			return r;
        }
        // import the values from another score sheet
        public void CopyFrom(ScoreSheet ss)
        {
            // Rounds of the source are read from the database first if none are loaded.
            if (!ss.HasRounds)
                ss.LoadData();

            // include coop
            IsCoop = ss.IsCoop;
            // include points
            HasPoints = ss.HasPoints;
            // include winning metric
            WinConditionEnum = ss.WinConditionEnum;
            // The win condition above is set after HasPoints, so any change the HasPoints setter
            // makes to it is replaced by the source's value.
            RoundScoreEnum = ss.RoundScoreEnum;
            // include rounds
            if (ss.HasRounds)
            {
                // Existing rounds are replaced; if the source still has no rounds, this sheet
                // keeps its own.
                Rounds = new ObservableCollection<Round>();
                foreach (Round r in ss.Rounds)
                {
                    // New rounds carry no ID or ScoreSheetID, so saving inserts them under this
                    // sheet. The stored colour is copied as it is, so it is not faded again.
                    Rounds.Add(new Round {Name = r.Name, Colour = r.Colour});
                }
            }
            
        }
		public void RemoveRound()
		{
            // Removes the last round; an empty or missing list is left as it is.
            if (Rounds == null || Rounds.Count == 0) return;
            Rounds.RemoveAt(Rounds.Count - 1);
        }

        public void Save(int gameID)
        {
            try
            {
                GameID = gameID;
		        // if this scoring has become coop,
				// update the coop victories
				if (ID > 0 && IsCoop && !InitialIsCoop)
				{
					App.Database.UpdateCoopVictories(ID);
				}
				// The sheet is written before its rounds, and each round is then given the sheet's
				// current ID.
				App.Database.SaveItem(this);
				if (!Rounds.IsNullOrEmpty())
				{
					// loop through and save all rounds
					foreach (Round r in Rounds)
					{
						r.ScoreSheetID = ID;
						App.Database.SaveItem(r);
					}
				}
				// Reached only when every write succeeds; on an exception the error is logged and
				// the sheet stays dirty.
				IsDirty = false;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        public void Delete()
        {
            try
            {
                // ensure that the children are loaded
                if (Rounds.IsNullOrEmpty())
                    Rounds = new ObservableCollection<Round>(App.Database.GetRounds(ID));
                // Rounds are loaded first when none are in memory, so stored rounds are deleted
                // along with the sheet.
                foreach (Round r in Rounds)
                    App.Database.DeleteItem(r);
                App.Database.DeleteItem(this);
            }
            catch(Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

		public void LoadData()
		{
			// Replaces the whole list with the stored rounds and marks the sheet as unchanged.
			Rounds = new ObservableCollection<Round>(App.Database.GetRounds(ID));
			IsDirty = false;
		}
		#endregion

		#region METHODS
		public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// This sheet fits when points, co-op, win condition and whether rounds exist all match.
        /// With rounds on both sides it also needs the same round mode, at least as many rounds,
        /// and every round name of the other sheet, ignoring case: "rnd 1" and "Bonus" are found
        /// among "Rnd 1", "Rnd 2" and "Bonus", but "Extra" is not.
        /// </summary>
        public bool IsSuitable(ScoreSheet scoreSheet)
        {
            if (HasPoints != scoreSheet.HasPoints)
                return false;
            if (IsCoop != scoreSheet.IsCoop)
                return false;
            // The single score is compared only when both sheets allow one.
            if (CanBeSingleScore && scoreSheet.CanBeSingleScore && SingleScore != scoreSheet.SingleScore)
                return false;
            if (HasRounds != scoreSheet.HasRounds)
                return false;
            if (WinCondition != scoreSheet.WinCondition)
                return false;
            if (HasRounds && scoreSheet.HasRounds)
            {
                if (RoundScore != scoreSheet.RoundScore)
                    return false;
                if (Rounds.Count<scoreSheet.Rounds.Count)
                    return false;
                foreach (Round r in scoreSheet.Rounds)
                {
                    if (!Rounds.Any(rnd => rnd.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
            }
            return true;
        }
		#endregion

		#region JSON
        public enum enWinCondition
        {
            Manual = 0,
            HighestScore = 1,
            LowestScore = 2,
            NoWinner = 3,
            TargetScore = 4,
        }
		#endregion

		#region ENUM
		public enum enRoundScore
		{
			Aggregate = 0,
			BestOf = 1,
			/// <summary>
			/// CumulativeTotal has the same value as Aggregate, 0, so both names mean one stored
			/// setting.
			/// </summary>
			CumulativeTotal = Aggregate,
		}
        #endregion
	}
}
