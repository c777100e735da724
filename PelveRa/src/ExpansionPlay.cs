/*
 * Records one expansion used in one play, stored as a row that links the play by PlayID and the
 * expansion game by GameID. The expansion's Game is loaded from App.Database on first access.
 * Create and Delete keep that game's ExpansionPlayCount and LastPlayDateTime in step with these
 * rows, so Create belongs with saving a counted play and Delete with removing it.
 */
using System;
using SQLite;
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.CommunityToolkit;

namespace PelveRa
{
	public class ExpansionPlay : Base
	{
		private int bggid;
		private bool isBGGSynced;
        private Game game;
        [JsonIgnore]
        public int PlayID { get; set; }
		public int GameID { get; set; }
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
		public bool IsBGGSynced
		{
			get { return isBGGSynced; }
			set
			{
				if (isBGGSynced != value)
				{
					isBGGSynced = value;
					IsDirty = true;
				}
			}
		}
        [Ignore, JsonIgnore]
        public Game Game
        {
            get
            {
                // Loads lazily and caches the result; with GameID 0 nothing is looked up and null
                // is returned.
                if (game == null && GameID > 0)
                {
                    game = App.Database.GetGame(GameID);
                }
                return game;
            }
            set { game = value; }
        }

        public ExpansionPlay()
		{
		}

        public ExpansionPlay(Game expansion, int playID)
        {
            Game = expansion;
            GameID = expansion.ID;
            PlayID = playID;
            IsDirty = true;
        }

        public void Create(Play play, bool isCounting = true)
        {
            PlayID = play.ID;
            // An ExpansionPlay built with only a Game takes the game's ID here.
            if (GameID == 0 && Game != null)
            {
                GameID = Game.ID;
            }

            // A play stored in progress counts its expansions later, when it is counted.
            if (!isCounting)
            {
                return;
            }

            Game.ExpansionPlayCount++;
            if (play.DateTime > Game.LastPlayDateTime)
            {
                Game.LastPlayDateTime = play.DateTime;
            }
        }
        public void Delete()
        {
            App.Database.DeleteItem(this);

            // After this row is removed, the last play date falls back to the latest play still
            // found for the game, or to tick 0 when none remains.
            Play play = App.Database.GetLatestPlay(GameID);
            if (play == null)
            {
                Game.LastPlayDateTime = new DateTime(0);
            }
            else
            {
                Game.LastPlayDateTime = play.DateTime;
            }

            Game.ExpansionPlayCount--;
        }
    }
}
