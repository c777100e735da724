/*
 * Event handlers for the play page. They switch the play to another scoresheet from the base game
 * or one of its expansions, carry matching round scores across, show help for tags, clear the
 * location, open the game's BoardGameGeek page and open the turn order page. Switching runs in a
 * fixed order: OnSwitchClicked loads the candidate sheets and asks the user to pick one, then
 * SwitchScoresheet rebuilds each player's round scores and re-initialises the scoresheet control.
 */
using PelveRa.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class PlayPage : ContentPage
    {
        private async void OnSwitchClicked(object sender, EventArgs e)
        {
            try
            {
                if (Play == null) return;
                // The base game comes first, then each expansion's game ID not already listed, so
                // one query covers every game in the play without repeats.
                List<int> gameIDs = new List<int>();
                gameIDs.Add(Play.GameID);
                foreach (ExpansionPlay exp in Play.ExpansionPlays)
                {
                    if (gameIDs.Contains(exp.GameID) == false)
                    {
                        gameIDs.Add(exp.GameID);
                    }
                }
                Scoresheets = App.Database.GetScoreSheets(gameIDs);
                foreach (ScoreSheet ss in Scoresheets)
                {
                    // A sheet whose GameID matches no expansion play gets the base game's title.
                    // For example, a sheet named "Standard" belonging to an expansion becomes
                    // "Standard (expansion title)".
                    Game selectedGame = Play.ExpansionPlays.FirstOrDefault(ga => ga.GameID == ss.GameID)?.Game;
                    if (selectedGame != null)
                    {
                        ss.Name += $" ({selectedGame.ExpansionTitle})";
                    }
                    else
                    {
                        ss.Name += $" ({Play.Game.Title})";
                    }
                }

                List<string> titles = new List<string>();
                foreach (ScoreSheet ss in Scoresheets)
                {
                    titles.Add(ss.Name);
                }
                var action = await DisplayActionSheet("Scoresheets", "Cancel", null, titles.ToArray());
                // The action sheet returns null when it is dismissed without a choice.
                if (action is null || action == "Cancel") { return; }

                // The choice comes back as a display string, so the sheet is found again by its
                // suffixed name, and the first sheet with that name wins.
                SwitchScoresheet(Scoresheets.First(ss => ss.Name == action));
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private void SwitchScoresheet(ScoreSheet ss)
        {
            // The old rounds are copied before the sheet is replaced, because afterwards
            // Play.ScoreSheet.Rounds refers to the new sheet.
            var oldRounds = Play.ScoreSheet.Rounds?.ToList() ?? new List<Round>();
            Play.ScoreSheet = ss;
            Play.ScoreSheet.LoadData();
            foreach (PlayerScore ps in Play.PlayerScores)
            {
                ps.ScoreSheet = Play.ScoreSheet;
                // When the new scoresheet has no rounds, the round scores are cleared instead of
                // carried over.
                if (Play.ScoreSheet.Rounds.IsNullOrEmpty() == false)
                {
                    List<RoundScore> ourScores = new List<RoundScore>();
                    foreach (Round r in Play.ScoreSheet.Rounds)
                    {
                        // Each player gets one new RoundScore per new round, in the same order as
                        // Rounds. This lets the index of a round in Rounds address its score.
                        ourScores.Add(new RoundScore { PlayerScoreID = ps.ID, PlayerScore = ps, RoundID = r.ID });
                    }
                    foreach (RoundScore oldRoundScore in ps.RoundScores)
                    {
                        if (oldRounds.Any(r => r.ID == oldRoundScore.RoundID))
                        {
                            Round oldRound = oldRounds.First(r => r.ID == oldRoundScore.RoundID);
                            // Scores carry over by round name, not by ID. For example, with old
                            // rounds A (ID 1) and B (ID 2) and new rounds B (ID 7) and C (ID 8),
                            // an old score of 5 for ID 2 moves to ID 7. C starts empty and A's
                            // score is dropped.
                            if (Play.ScoreSheet.Rounds.Any(r => r.Name == oldRound.Name))
                            {
                                Round ourRound = Play.ScoreSheet.Rounds.First(r => r.Name == oldRound.Name);
                                ourScores[Play.ScoreSheet.Rounds.IndexOf(ourRound)].Score = oldRoundScore.Score;
                            }
                        }
                    }
                    ps.RoundScores = ourScores;
                    ps.CalculateTotalScore();
                }
                else
                {
                    ps.RoundScores = new List<RoundScore>();
                }
                if (ps.Roles.IsNullOrEmpty() == false)
                {
                    //Remove playerscore's roles that belong to another game
                    ps.Roles.RemoveAll(r => r.GameID != Play.GameID);
                }
            }
            // The scoresheet control is rebuilt with team mode on only when StartPosition is
            // "Team".
            scoreSheetControl.Initialise(Play, false, StartPosition == "Team");
        }

        private async void HelpTags_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Tags", "Tags can be added to record events during a play or describe how the game ended in order to collect stats about how games are won and lost.\n\nEg for Spirit Island, wins could be; Terror I, Terror II, Terror III and Fear. Losses could be; Spirit Death, Blight and Time.", "OK");
        }

        private void btnClearLocation_Clicked(object sender, EventArgs e)
        {
            Play.Location = null;
        }

        private async void OnBGGLinkClicked(object sender, EventArgs e)
        {
            try
            {
                if (Play?.Game != null)
                {
                    // The page opens only when the game has a positive BGGID. Any error from the
                    // browser launch is logged.
                    if (Play.Game.BGGID > 0)
                    {
                        await Browser.OpenAsync("https://www.boardgamegeek.com/boardgameexpansion/" + Play.Game.BGGID.ToString(), BrowserLaunchMode.External);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private async void btnTurnOrder_Clicked(object sender, EventArgs e)
        {
            if (Play?.PlayerScores != null)
            {
                // The turn order page gets the same team flag as the scoresheet control.
                await Navigation.PushAsync(new TurnOrderPage(Play, (StartPosition == "Team")));
            }
        }
    }
}
