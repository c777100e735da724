/*
 * Runs the screen for recording a new play of a game or editing a saved one, with the Play object
 * as the page's BindingContext. A constructor builds or reloads the Play and calls Init, then
 * InitialiseAsync fills the date, score sheet, tags and start-player controls. The StartPosition
 * mode ("None", "Player" or "Team") decides what Play.Starters holds, and the wheel spinner's
 * index into Starters sets Play.StartPlayer and each PlayerScore's StartPlayer flag. A
 * System.Timers.Timer adds one second to the duration per tick while PlayTimerRunning is true.
 * Saving stops the timer, stores the play, reports a rise in the h-index and moves on to a
 * PlayStatsPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vapolia.WheelPickerCore;
using Vapolia.WheelPickerForms;
using PelveRa.Controls;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayPage : ContentPage
    {
        /// <summary>
        /// Set only at the end of a successful InitialiseAsync, so OnAppearing does not refresh
        /// controls that were never filled.
        /// </summary>
        private bool isInitialised;
        private string startPosition;
        /// <summary>
        /// Created on the first add-player tap and reused, so every later tap pushes the same
        /// PlayerSelectPage instance.
        /// </summary>
        private PlayerSelectPage selectPlayers;

        /// <summary>
        /// Set only by the Play constructor when editing is true. It blocks changing the game,
        /// timer auto-start and prefill, and it decides whether discarding deletes the play.
        /// </summary>
        private bool IsEditing { get; set; }

        /// <summary>
        /// Compared as a plain string against "None", "Player" and "Team". Assigning a new value
        /// through the setter rebuilds Starters and picks a start, which InitialiseAsync avoids by
        /// writing the field when a saved start player must be kept.
        /// </summary>
        public string StartPosition
        {
            get => startPosition;
            set
            {
                if (startPosition != value)
                {
                    startPosition = value;
                    OnPropertyChanged(nameof(StartPosition));

                    PopulateStartPlayerSelection(value);
                }
            }
        }

        public List<ScoreSheet> Scoresheets { get; set; }

        /// <summary>
        /// Null until Init sets the BindingContext, which happens only when a play was supplied or
        /// created.
        /// </summary>
        public Play Play => (Play)BindingContext;	

        /// <summary>
        /// The first appearance is skipped by the refresh in OnAppearing, because InitialiseAsync
        /// does the same work then.
        /// </summary>
        bool first = true;

        public PlayPage()
        {
            InitializeComponent();

            var addExpansionsTap = new TapGestureRecognizer
            {
                Command = new Command(() => OnAddExpansionsClicked()),
            };
            pnlExpansions.GestureRecognizers.Add(addExpansionsTap);

            var timerTap = new TapGestureRecognizer
            {
                Command = new Command(() => OnTimerClicked()),
            };
            lblTimer.GestureRecognizers.Add(timerTap);

            var coopLoseTap = new TapGestureRecognizer
            {
                Command = new Command(() => Play.CoopVictory = true),
            };
            imgLose.GestureRecognizers.Add(coopLoseTap);

            var coopWinTap = new TapGestureRecognizer
            {
                Command = new Command(() => Play.CoopVictory = false),
            };
            imgWin.GestureRecognizers.Add(coopWinTap);

            var locationTap = new TapGestureRecognizer
            {
                Command = new Command(() => OnLocationClicked()),
            };
            pnlLocation.GestureRecognizers.Add(locationTap);

            var notesTap = new TapGestureRecognizer
            {
                Command = new Command(() => OnNotesClicked()),
            };
            pnlNotes.GestureRecognizers.Add(notesTap);
        }

        /// <summary>
        /// Starts a new play. CreateDateTime is what OnTimerClicked later measures the suggested
        /// duration from.
        /// </summary>
        public PlayPage(Game game) : this()
        {
            try
            {
                var play = new Play(game)
                {
                    CreateDateTime = DateTime.Now
                };

                Init(play);
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        public PlayPage(Play play, bool editing = false) : this()
        {
            try
            {
                if (editing)
                {
                    if (CheckNullPlay(play)) return;
                    // The stored record is fetched again by ID, so the page edits what the
                    // database holds rather than the passed object. IsEditing is set before Init,
                    // so Init does not auto-start the timer.
                    play = App.Database.GetPlay(play.ID);
                    IsEditing = true;
                    if (CheckNullPlay(play)) return;
                    Init(play);
                }
                else if (play != null)
                {
                    Init(play);
                }

                // Hides the page when a non-editing caller passed null. In every other case it is
                // a no-op here.
                CheckNullPlay(play);
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// Returns true and empties the page (no toolbar, hidden main panel) when there is no play
        /// to show.
        /// </summary>
        private bool CheckNullPlay(Play play)
        {
            if (play == null)
            {
                ToolbarItems.Clear();
                pnlPlayPage.IsVisible = false;
                return true;
            }

            return false;
        }

        protected override void OnAppearing()
        {
            // Returning to the app skips base.OnAppearing and the refresh once, and the flag is
            // cleared so the next appearance runs normally.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            if (Play == null)
            {
                return;
            }

            // Runs after returning from pages pushed from here (players, tags, location and
            // others), so their changes reach the score sheet, start-player list and tag labels.
            if (isInitialised && !first)
            {
                scoreSheetControl.Initialise(Play, false, StartPosition == "Team");
                UpdateStartPlayersList();
                AddTags();
            }
            first = false;
        }

        private void Init(Play play)
        {
            try
            {
				// Replaced on every Init. It holds Player objects in "Player" mode or team name
				// strings in "Team" mode.
				play.Starters = new System.Collections.ObjectModel.ObservableCollection<Object>();
				BindingContext = play;

				// The start-position picker binds to this page's StartPosition, not to the Play.
				pickerStartPosition.BindingContext = this;
                                
				if (play.PlayTimer == null)
				{
					play.PlayTimer = new System.Timers.Timer(1000);
					// Removing before adding keeps the handler from being attached twice to the
					// same timer.
					play.PlayTimer.Elapsed -= PlayTimer_Elapsed;
					play.PlayTimer.Elapsed += PlayTimer_Elapsed;
				}

				var gameTap = new TapGestureRecognizer
				{
					Command = new Command(() => OnGameClicked()),
				};

				lblGame.GestureRecognizers.Add(gameTap);

                // Play is already the new play at this point, so the comparison is against the
                // previous ActivePlay. Reopening the play that is already active does not restart
                // its timer.
                if (!IsEditing && Play != App.ActivePlay && Preferences.Get("AutoStartPlayTimer", false))
                {
                    TimerStart();
                }

                App.ActivePlay = play;
                OnPropertyChanged(nameof(App.ActivePlay));
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// Must run after a constructor. loadData loads the play's data, and prefill, for new plays
        /// only, fills it in.
        /// </summary>
        public async ValueTask InitialiseAsync(bool loadData, bool prefill = true)
        {
            try
            {
                if (Play == null)
                {
                    pnlPlayPage.IsVisible = false;
                    lblNoPlay.IsVisible = true;
                    return;
                }

                if (loadData)
                {
                    await Play.LoadDataAsync();

                    // Both operands are plain bools, so the non-short-circuit & gives the same
                    // result as &&.
                    if (!IsEditing & prefill)
                    {
                        await Play.PreFill();
                    }
                }

                datePicker.Date = Play.DateTime;

                scoreSheetControl.Initialise(Play, false, StartPosition == "Team");

                AddTags();

                if (Play.PlayerScores != null && Play.PlayerScores.Count > 0)
				{
                    //Determine how to initialise start player picker: a play that already
                    //has a start player (edited, or the play in progress reopened) keeps it
					if (IsEditing || !string.IsNullOrEmpty(Play.StartPlayer))
                    {
                        // Each score's team is checked before its player name. If nothing matches,
                        // startPosition keeps its previous value.
                        if (!string.IsNullOrEmpty(Play.StartPlayer))
                        {
                            foreach (var ps in Play.PlayerScores)
                            {
                                if (Play.StartPlayer.Equals(ps.Team))
                                {
                                    // Writing the field bypasses the setter, so no start is picked
                                    // at random and the stored one survives.
                                    startPosition = "Team";
                                    break;
                                }

                                if (Play.StartPlayer.Equals(ps.Player.Name))
                                {
                                    startPosition = "Player";
                                    break;
                                }
                            }
                        }
                        else
                        {
                            startPosition = "None";
                        }

                        // Raised by hand because the setter was bypassed, so the picker still
                        // shows the mode.
                        OnPropertyChanged(nameof(StartPosition));
                    }
                    else
                    {
                        // A new play with no start yet. The setter fills Starters and picks a
                        // start.
                        StartPosition = "Player";
                    }

					// Rebuilds Starters and moves the spinner to the stored StartPlayer without
					// picking at random.
					UpdateStartPlayersList();
                }
                else
                {
                    StartPosition = "Player";
                }

				if (Play.ScoreSheet.IsCoop)
				{
					// Co-op score sheets have no team start, so that option is taken out of the
					// picker.
					pickerStartPosition.Items.Remove("Team");
				}

				isInitialised = true;
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

		private void PlayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Timers.Timer raises Elapsed on a pool thread, so the update is passed to the UI
			// thread; each tick adds exactly one second while the timer is running.
			Device.BeginInvokeOnMainThread(() =>
			{
				if (Play == null || !Play.PlayTimerRunning)
				{
					return;
				}

				Play.DurationTimeSpan = Play.DurationTimeSpan.Add(new TimeSpan(0, 0, 1));
				Play.OnPropertyChanged(nameof(Play.DurationString));
			});
		}

		private void AddTags()
		{
			// Keeps the first child and the last two. For example, with 6 children it removes
			// indices 3, 2 and 1, leaving 3. With fewer than 4 children nothing is removed.
			for (int i = pnlTags.Children.Count - 3; i >= 1; i--)
			{
				pnlTags.Children.RemoveAt(i);
			}

			if (!Play.Tags.IsNullOrEmpty())
			{
				foreach (Tag tag in Play.Tags)
				{
					Label l = new Label
					{
						Text = tag.Name,
						TextColor = Color.White,
						BackgroundColor = (Color)Application.Current.Resources["colorPrimary"],
						VerticalTextAlignment = TextAlignment.Center,
						Margin = 3,
						Padding = new Thickness(10, 0),
						HeightRequest = 25,
						LineBreakMode = LineBreakMode.NoWrap,
					};

					// Every tag goes in at index 1, so the labels show in reverse order of
					// Play.Tags.
					pnlTags.Children.Insert(1, l);
				}
			}
		}

		/// <summary>
		/// Swaps the play's game. Tags and expansions belong to the old game, so they are cleared,
		/// and the new game's score sheets are loaded before the first one is switched to.
		/// </summary>
		public void ChangeGame(Game game)
        {
            Play.Game = game;           

            if (Play.Tags != null)
            {
                Play.Tags.Clear();
                AddTags();
            }
            Play.Game.ScoreSheets = App.Database.GetScoreSheets(new List<int> { Play.GameID });
            Play.Game.SetScoreSheets();

            if (Play.ExpansionPlays != null)
                Play.ExpansionPlays.Clear();
            Play.OnPropertyChanged(nameof(Play.ExpansionsEditString));

            // Assumes the new game has at least one score sheet, since indexing an empty list
            // throws.
            SwitchScoresheet(game.ScoreSheets[0]);
        }

        /// <summary>
        /// A selectedIndex of -1 means choose one. Any other value is passed to the spinner as it
        /// is.
        /// </summary>
        private void PopulateStartPlayerSelection(string startPosition, int selectedIndex = -1)
        {
            // hide all if single player or and none are selected
            if (!Play.ScoreSheet.HasStartPlayer)
            {
                pnlStartPosition.IsVisible = false;
                pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
                Play.StartPlayer = null;
                return;
            }

            // The position picker stays visible so the user can switch back to a start mode. Every
            // score's start flag is cleared.
            if (startPosition == "None")
            {
                foreach(var p in Play.PlayerScores)
                {
                    p.StartPlayer = false;
                }

                pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
                Play.StartPlayer = null;
                return;
            }

            if (startPosition == "Player")
            {
                pnlStartPosition.IsVisible = true;
                pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;
                lblStartPlayer.Text = "Start Player";

				if (Play.PlayerScores != null)
				{
					Play.Starters.Clear();
					foreach (PlayerScore ps in Play.PlayerScores)
					{
						Play.Starters.Add(ps.Player);
					}
				}

                // With one player or none there is no choice to make, so the mode picker is hidden
                // as well.
                if (Play.Starters.Count <= 1)
                {
                    pnlStartPosition.IsVisible = false;
                    pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
                    Play.StartPlayer = null;
                    return;
                }

                pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;

                if (selectedIndex == -1)
				{
					// The bound is ten times the count and the result is divided by ten. For
					// example, with 4 starters a value of 37 gives index 3, so the index stays
					// below the count.
					selectedIndex = r.Next(0, Play.Starters.Count * 10) / 10;
				}

                SetSpinnerIndex(selectedIndex);
                return;
            }

            if (startPosition == "Team")
            {
                pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;
                lblStartPlayer.Text = "Start Team";

                if (Play.PlayerScores != null)
                {
                    Play.Starters.Clear();
                    foreach (PlayerScore ps in Play.PlayerScores)
                    {
                        if (ps.Team != null && !Play.Starters.Contains(ps.Team))
                        {
                            Play.Starters.Add(ps.Team);
                        }
                    }
                }

				// With one team or none only the start-team wheel is hidden. The mode picker
				// stays, so the user can go back to "Player".
				if (Play.Starters.Count <= 1)
				{
					pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
					Play.StartPlayer = null;
					return;
				}

				pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;

                if (selectedIndex == -1)
				{
					selectedIndex = r.Next(0, Play.Starters.Count * 10) / 10;
				}

                SetSpinnerIndex(selectedIndex);
            }
        }

        /// <summary>
        /// Sets the wheel to a single selected index, then applies the choice straight away rather
        /// than waiting for a wheel event.
        /// </summary>
        private void SetSpinnerIndex(int index)
        {
            try
            {
                List<int> indexes = new List<int> { index };
                spinner.SelectedItemsIndex = new IntegerList(indexes);

                SelectStartPlayer(index);
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// Maps a Starters index to Play.StartPlayer. A Player entry stores the name, and a team
        /// string stores the team, flagging exactly the matching scores.
        /// </summary>
        private void SelectStartPlayer(int index)
		{
            // An index at or past the end of Starters is ignored, for example a wheel index left
            // over after the list shrank.
            if (index >= Play.Starters.Count)
            {
                return;
            }

			if (Play.Starters[index] is Player p)
			{
				Play.StartPlayer = p.Name;
				//update start player stat for each playerscore
				foreach (PlayerScore ps in Play.PlayerScores)
				{
					if (ps.Player == p)
					{
						ps.StartPlayer = true;
					}
					else if (ps.StartPlayer)
					{
						ps.StartPlayer = false;
					}
				}
			}
			else if (Play.Starters[index] is string s)
			{
				Play.StartPlayer = s;
				//update start player stat for each playerscore (this team only)
				foreach (PlayerScore ps in Play.PlayerScores)
				{
					// Every member of the chosen team gets the start flag, not only one player.
					if (ps.Team == s)
					{
						ps.StartPlayer = true;
					}
					else if (ps.StartPlayer)
					{
						ps.StartPlayer = false;
					}
				}
			}
		}

		/// <summary>
		/// Elapsed checks PlayTimerRunning, so this flag, set together with the timer, is what
		/// makes ticks count.
		/// </summary>
		private void TimerStart()
        {
            if (Play?.PlayTimer != null)
            {
                Play.PlayTimer.Start();
                Play.PlayTimerRunning = true;
            }
        }

        private void TimerStop()
        {
            if (Play?.PlayTimer != null)
            {
            Play.PlayTimer.Stop();
            Play.PlayTimerRunning = false;
            }
        }

        /// <summary>
        /// Rebuilds Starters for the current mode and selects the entry equal to the saved
        /// Play.StartPlayer. Unlike PopulateStartPlayerSelection, it never picks at random.
        /// </summary>
        private void UpdateStartPlayersList()
        {
			if (Play.PlayerScores != null)
			{
				Play.Starters.Clear();

                // hide all if single player or and none are selected
                if (!Play.ScoreSheet.HasStartPlayer)
                {
                    pnlStartPosition.IsVisible = false;
                    pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
                    Play.StartPlayer = null;
                    return;
                }

				if (StartPosition == "Player")
				{
					if (Play.PlayerScores.Count <= 1)
					{
						pnlStartPosition.IsVisible = false;
						pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
						Play.StartPlayer = null;
						return;
					}
					else
					{
						pnlStartPosition.IsVisible = true;
						pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;
					}

					var i = 0;
					foreach (PlayerScore ps in Play.PlayerScores)
					{
						Play.Starters.Add(ps.Player);
						if (string.Equals(ps.Player.Name, Play.StartPlayer))
						{
							// The entry was just added at index i, so the range check in
							// SelectStartPlayer passes while the list is still being built.
							SetSpinnerIndex(i);
						}
						i++;
					}
				}
				else if (StartPosition == "Team")
				{
					var i = 0;
					foreach (PlayerScore ps in Play.PlayerScores)
					{
						// i counts only distinct teams, so it matches the entry's position in
						// Starters rather than in PlayerScores.
						if (!Play.Starters.Contains(ps.Team))
						{
							Play.Starters.Add(ps.Team);
							if (string.Equals(ps.Team, Play.StartPlayer))
							{
								SetSpinnerIndex(i);
							}
							i++;
						}
					}

                    // The count check comes after the selection, so a lone team may be selected
                    // and then its StartPlayer cleared.
                    if (Play.Starters.Count <= 1)
                    {
                        pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
                        Play.StartPlayer = null;
                        return;
                    }
                    else
					{
						pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = true;
					}
				}
				else if (StartPosition == "None") //used for loading a play
				{
					pnlStartPlayer.IsVisible = btnTurnOrder.IsVisible = false;
					Play.StartPlayer = null;
				}
			}
		}

        #region Events

        private async void OnAddExpansionsClicked()
        {
            ExpansionSelectPage pg = new ExpansionSelectPage(Play);
            await Navigation.PushAsync(pg, false);
        }

        /// <summary>
        /// When editing, the page pops normally and the play stops being active. Otherwise the
        /// press goes to the previous menu page or sets IsPresented on the root page.
        /// </summary>
        protected override bool OnBackButtonPressed()
		{
			if (IsEditing)
			{
				App.ActivePlay = null;
				return base.OnBackButtonPressed();
            }
            
            if (!string.IsNullOrEmpty(App.RootPage.previousPage))
            {
                App.MenuPage.SelectMenuPage(App.RootPage.previousPage);
            }
            else
            {
                App.RootPage.IsPresented = true;
            }

            // Returning true marks the press as handled, so the page is not popped and the new
            // play stays active.
            return true;
        }

        private async void OnDiscardClicked(object sender, EventArgs e)
        {
            if (IsEditing)
            {
                if (Play?.PlayTimer != null)
                {
                Play.PlayTimer.Stop();
                Play.PlayTimer.Elapsed -= PlayTimer_Elapsed;
                Play.PlayTimer = null;
                }

                App.ActivePlay = null;
                OnPropertyChanged(nameof(App.ActivePlay));
                await Navigation.PopAsync(false);               
            }
            else
            {
                if (Play?.PlayTimer != null)
                {
                Play.PlayTimer.Stop();
                Play.PlayTimer.Elapsed -= PlayTimer_Elapsed;
                Play.PlayTimer = null;
				}

                App.ActivePlay = null;
                // Only a new play is deleted. Discarding an edit just pops, leaving the stored
                // record as it was.
                App.Database.DeleteItem(Play);
                OnPropertyChanged(nameof(App.ActivePlay));

                if (!string.IsNullOrEmpty(App.RootPage.previousPage))
                {
                    App.MenuPage.SelectMenuPage(App.RootPage.previousPage);
                }
                else
                {
                    App.MenuPage.SelectMenuPage("Plays");
                }
            }
        }

        /// <summary>
        /// The game can be changed only on a new play.
        /// </summary>
        private async void OnGameClicked()
        {
            if (!IsEditing)
            {
                GameListPage pg = new GameListPage(this);
                await Navigation.PushAsync(pg, false);
            }
        }

        private async void OnLocationClicked()
        {
            LocationListPage pg = new LocationListPage(Play);
            await Navigation.PushAsync(pg, false);
        }

        private async void OnNotesClicked()
		{
            await DisplayAlert("Notes", Play.Game.Notes, "OK");
		}

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            try
            {
                if (Play == null)
                {
                    // With no play there is nothing to save. The app goes to the summary and this
                    // page is removed from the stack.
                    await App.RootPage.NavigateFromMenu("Summary");

                    if (Navigation.NavigationStack.Count > 1 && Navigation.NavigationStack.Contains(this))
                    {
                        Navigation.RemovePage(this);
                    }

                    return;
                }

                // The timer is stopped and detached before saving so no tick changes the duration
                // afterwards.
                if (Play?.PlayTimer != null)
                {
				Play.PlayTimer.Stop();
				Play.PlayTimer.Elapsed -= PlayTimer_Elapsed;
				Play.PlayTimer = null;
                }

                foreach (PlayerScore ps in Play.PlayerScores)
                {
                    ps.SetIsFirstPlay(Play);
                }

                // The play is no longer in progress once it is saved.
                App.ActivePlay = null;

                //record h-index
                bool closed = false;
                // Computes the h-index before saving. Games are ranked by play count, and the
                // count rises while each game exceeds it. For example, counts 5, 4, 4, 3 give 1,
                // 2, 3, then 3 > 3 fails, so the result is 3.
                int currentCount = 0;

                var games = App.Database.GetGames().OrderByDescending(g => g.PlayCount).ThenBy(g => g.Title);
                foreach(var g in games)
                {
                    if (closed)
                    {
                        break;
                    }

                    if (g.PlayCount > currentCount)
                    {
                        currentCount++;
                    }
                    else
                    {
                        closed = true;
                    }
                }

                int currentHIndex = currentCount;

                await Play.SaveInTransaction(true, false);

                await Task.Delay(50);

                //update h-index
                if (games.Any(g => g.ID == Play.GameID))
                {
                    // Adds this play to its game's count in memory, so the second pass ranks the
                    // new total.
                    games.First(g => g.ID == Play.GameID).PlayCount++;
                }

                closed = false;
                currentCount = 0;

                // games is a deferred LINQ ordering, so this pass sorts again instead of reusing
                // the first order. For example, 5, 4, 4, 3 becomes 5, 4, 4, 4 when the last game
                // is played, and this pass reaches 4.
                foreach (var g in games)
                {
                    if (closed)
                    {
                        break;
                    }

                    if (g.PlayCount > currentCount)
                    {
                        currentCount++;
                    }
                    else
                    {
                        closed = true;
                    }
                }

                // A toast appears only when the h-index went up, as in the 3 to 4 example above.
                if (currentCount > currentHIndex)
                {
                    await App.RootPage.DisplayToastAsync($"H-Index increased to {currentCount}", 3000);
                }

                MessagingCenter.Send(App.RootPage, "RefreshPlays");

                Play.IsBGGSynced = false;
                Achievement.Check(true);

                OnPropertyChanged(nameof(App.ActivePlay));

                // Navigation runs on the UI thread.
                await Device.InvokeOnMainThreadAsync(async () =>
				{
					if (IsEditing)
					{
						if (Navigation.NavigationStack != null && Navigation.NavigationStack.Count > 1)
						{
							// The search runs from the top of the stack, so the nearest stats page
							// is refreshed with the edited play before this page pops back to it.
							for (int i = Navigation.NavigationStack.Count - 1; i >= 0; i--)
							{
								if (Navigation.NavigationStack[i] is PlayStatsPage p)
								{
                                    await p.Refresh(Play);
                                    break;
								}
							}
						}

                        await Navigation.PopAsync(false);
					}
					else
					{
                        PlayStatsPage pg = new PlayStatsPage(Play, App.Database.GetPlays(true));
						await Navigation.PushAsync(pg, false);
					}

					// Takes the saved form off the stack, so going back from the stats page does
					// not return to it.
					if (Navigation.NavigationStack.Count > 1 && Navigation.NavigationStack.Contains(this))
					{
						Navigation.RemovePage(this);
					}
				});

                // AutoLog defaults to true when the preference was never set.
                if (Preferences.Get("AutoLog", true))
                {
                    await Data.BGG.LogPlay(Play);
                }
            }
            catch (Exception w)
            {
                Log.WriteError(w, true);
            }
        }

        /// <summary>
        /// Lets the user edit the duration in a popup. For a new play it offers the time since
        /// creation as a suggestion.
        /// </summary>
        private async void OnTimerClicked()
        {
            TimeSpan timerRunning = new TimeSpan();
            double DurationMins = 0;
            object result;

            if (!IsEditing)
            {
                if (Play.PlayTimerRunning)
					TimerStop();

				// For example, a play created 45 minutes ago offers 45 minutes. Anything up to 2
				// minutes offers 0.
				timerRunning = DateTime.Now - Play.CreateDateTime;
				if (timerRunning.TotalMinutes > 2)
				{
					DurationMins = timerRunning.TotalMinutes;
				}
            }

            result = await Navigation.ShowPopupAsync(new Popups.TimerEdit(Play.Duration, DurationMins));

            // Any result other than a TimeSpan leaves the duration unchanged. The timer stays
            // stopped if it was stopped above.
            if (result is TimeSpan ts)
            {
                TimerStop();
                Play.DurationTimeSpan = ts;
                Play.OnPropertyChanged(nameof(Play.DurationString));
            }
        }

        private async void btnAddPlayer_Clicked(object sender, EventArgs e)
        {
            if (selectPlayers == null)
            {
                selectPlayers = new PlayerSelectPage(Play);
            }

            await Navigation.PushAsync(selectPlayers, false);
        }

        private async void btnDefineRoles_Clicked(object sender, EventArgs e)
        {
            RoleListPage pg = new RoleListPage(Play.Game);
            await Navigation.PushAsync(pg, false);
        }

        private async void btnEditTags_Clicked(object sender, EventArgs e)
        {
            TagListPage pg = new TagListPage(Play);
            await Navigation.PushAsync(pg, false);
        }

        private async void btnRandomPlayer_Clicked(object sender, EventArgs e)
        {
            if (Play.Starters.IsNullOrEmpty())
            {
                await DisplayAlert("No Players", "You have not yet selected any players.", "OK");
                return;
            }

            if (Play.Starters.Count == 1)
            {
                SetSpinnerIndex(0);
                return;
            }

            // The same index arithmetic as in PopulateStartPlayerSelection keeps the result below
            // Starters.Count.
            SetSpinnerIndex(r.Next(0, Play.Starters.Count * 10) / 10);

            //we don't actually care about the spinner end index, just the animation, so set as 0
            spinner.Spin(Play.Starters.Count * 10, 0);
        }

        private void btnTimer_Clicked(object sender, EventArgs e)
        {
            if (Play.PlayTimerRunning)
            {
                TimerStop();
            }
            else
            {
                TimerStart();
            }
        }

        private void datePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            Play.DateTime = e.NewDate;
        }

		/// <summary>
		/// A wheel moved by the user sets the start player through the same path as
		/// SetSpinnerIndex.
		/// </summary>
		private void WheelPicker_SelectedItemIndexChanged(object sender, WheelChangedEventArgs e)
		{
			SelectStartPlayer(e.SelectedItemIndex);
		}

        #endregion
    }
}
