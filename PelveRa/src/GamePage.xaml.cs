/*
 * Edits one game and its scoresheets, whether the game is new, already stored, or being created as
 * an expansion of a base game. The constructors fill Game and the ScoreSheets collection, and
 * select the first sheet. Setting ScoreSheet keeps the roundCount stepper in step with the
 * selected sheet's rounds, and moving the stepper adds or removes rounds. Sheets can be copied,
 * renamed, deleted, or filled from a base game's or an expansion's sheet. Save checks the title
 * and BGG ID are unique and drops stored rounds that are no longer in the sheet. It then saves the
 * game with its sheets in a transaction, links a new expansion to its base game, and asks the main
 * page to refresh. Picking a result on the pushed BoardGameGeek search page copies that game's
 * data into Game.
 */
using PelveRa.Data;
using PelveRa.Popups;
using Realms.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GamePage : ContentPage
    {
        #region Constructor
        public GamePage()
        {
            InitializeComponent();
            // Each row of the round list is built by ScoreSheetCellTemplate, which is given this
            // page as root and the list plus the page as parentValues, so every cell can reach
            // back to both.
            listRounds.ItemTemplate = new DataTemplate(() => new ScoreSheetCellTemplate { root = this, parentValues = new object[] { listRounds, this } }.LoadDataTemplate());

            // The expansions and notes panels are not buttons, so tap recognizers route their taps
            // to OnAddExpansionsClicked and OnNotesClicked.
            pnlExpansions.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => OnAddExpansionsClicked()),
                });
            pnlNotes.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnNotesClicked()),
            });

            // Both generate buttons are hidden on every instance as soon as the page is built.
            btnGenerateRoundScores.IsVisible = false;
            btnGenerateTags.IsVisible = false;
        }

        /// <summary>
        /// isOwnedOriginal keeps the ownership flag as it was on entry, so Save can tell whether
        /// the collection needs a resync; the page binds to itself so XAML reaches ScoreSheets,
        /// ScoreSheet, ShowGroup and CanCopyFrom.
        /// </summary>
        public GamePage(Game game) : this()
        {
            Game = game;
            isOwnedOriginal = Game.IsOwned;

            BindingContext = this;

            // A stored game takes its sheets from the database when they are not already loaded;
            // if there are still none, a blank sheet is added so ScoreSheets[0] always exists
            // below.
            if (Game.ID > 0)
            {
                if(Game.ScoreSheets.IsNullOrEmpty())
                {
                    Game.ScoreSheets = App.Database.GetScoreSheets(new List<int>() { Game.ID });
                }
                if (Game.ScoreSheets.IsNullOrEmpty())
                {
                    Game.ScoreSheets = new List<ScoreSheet>() { new ScoreSheet() };
                }
                ScoreSheets = new ObservableCollection<ScoreSheet>(Game.ScoreSheets);
                OnPropertyChanged("ScoreSheets");
                foreach(var ss in ScoreSheets)
                {
                    ss.LoadData();
                }
                // Setting the stepper fires roundCount_ValueChanged, but the value equals
                // Rounds.Count, so that handler neither adds nor removes a round.
                this.ScoreSheet = ScoreSheets[0];
                this.ScoreSheet.OnPropertyChanged("Rounds");
                roundCount.Value = ScoreSheet.Rounds.Count;
            }
            else
            {
                if (Game.ScoreSheets.IsNullOrEmpty())
                {
                    Game.ScoreSheets = new List<ScoreSheet>() { new ScoreSheet() };
                }
                ScoreSheets = new ObservableCollection<ScoreSheet>(Game.ScoreSheets);
                OnPropertyChanged("ScoreSheets");
                this.ScoreSheet = Game.ScoreSheets[0];
                menuDelete.IsEnabled = false;
            }
        }

        /// <summary>
        /// Used when a game is created from a base game: Save later appends the saved game to
        /// expansionList and to baseGame.Expansions.
        /// </summary>
        public GamePage(Game game, Game baseGame, List<Game> expansionList) : this(game)
        {
            this.expansionList = expansionList;
            this.baseGame = baseGame;

            // ShowGroup and CanCopyFrom depend on baseGame, which is only set after the chained
            // constructor has already bound the page, so their bindings are refreshed here.
            OnPropertyChanged("ShowGroup");
            OnPropertyChanged("CanCopyFrom");
        }
        #endregion

        #region Variables

        /// <summary>
        /// When set, the page is editing an expansion of this game; it hides the group option and
        /// is the source for Copy From.
        /// </summary>
        Game? baseGame;
        /// <summary>
        /// Backing field for ScoreSheet; all stepper and round-list updates go through the setter
        /// rather than this field.
        /// </summary>
        ScoreSheet? currentScoreSheet;

        /// <summary>
        /// List owned by the caller; Save adds the saved game to it, and it is null unless the
        /// three-argument constructor ran.
        /// </summary>
        List<Game>? expansionList;

        /// <summary>
        /// Ownership flag as it was when the page opened; Save compares it with Game.IsOwned.
        /// </summary>
        bool isOwnedOriginal;

        Entry? currentlyFocused;
        #endregion

        #region Properties

        /// <summary>
        /// The game being edited; the constructors never assign null here, and Save, the handlers
        /// and InitialiseAsync all read it.
        /// </summary>
        public Game Game { get; set; } 
        
        /// <summary>
        /// The sheet the page is editing; rename, copy, delete, Copy From and the stepper all act
        /// on this value.
        /// </summary>
        public ScoreSheet? ScoreSheet
        {
            get
            {
                return currentScoreSheet;
            }
            set
            {
                // Re-selecting the same sheet raises no notifications; a new sheet also raises
                // Rounds so the round list rebinds, and sets the stepper to its round count.
                if (currentScoreSheet != value)
                {
                    currentScoreSheet = value;
                    if (value != null)
                    {
                        currentScoreSheet.OnPropertyChanged("Rounds");
                        roundCount.Value = currentScoreSheet.Rounds.Count;
                    }
                    OnPropertyChanged("ScoreSheet");
                }
            }
        }

        /// <summary>
        /// Working list of the game's sheets; the copy, rename and delete handlers change it, and
        /// Save writes it back to Game.ScoreSheets.
        /// </summary>
        public ObservableCollection<ScoreSheet>? ScoreSheets { get; set; }

        /// <summary>
        /// True only when no base game was given.
        /// </summary>
        public bool ShowGroup { get { return baseGame == null; } }

        /// <summary>
        /// True when CopyFromBase_Clicked has somewhere to look: a base game, or expansions of this
        /// game.
        /// </summary>
        public bool CanCopyFrom { get { return baseGame != null || !Game.Expansions.IsNullOrEmpty(); } }

        #endregion

        #region Methods
        /// <summary>
        /// Shows the linked game's ID, year and player range, then copies its data into Game; any
        /// exception is logged through Log.WriteError with false passed.
        /// </summary>
        private void BGGGameLinked(Game BGGGame)
        {
            try
            {
                lblBGGID.Text = $"#{BGGGame.BGGID} ({BGGGame.Year})";
                lblPlayers.Text = $"{BGGGame.MinPlayers}-{BGGGame.MaxPlayers} players";
                Game.CopyFrom(BGGGame);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, false);
            }
        }

        /// <summary>
        /// A result with a BGGID but a CollectionID of 0 first gets its collection data refreshed
        /// for that one game, and only when the stored login has a user name. Its data is then
        /// copied. The handler unsubscribes after the first pick, so later taps on the list do
        /// nothing. The loader stops in finally whether or not anything failed.
        /// </summary>
        private async void BGGGameSearch_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (e.SelectedItem is Game BGGGame)
                {
                    BGGLinkLoader.IsRunning = true;

                    if (BGGGame.BGGID > 0 && BGGGame.CollectionID == 0)
                    {
                        var cookie = BGG.BGGLogin;
                        cookie.Load();
                        if(!string.IsNullOrEmpty(cookie.Name))
                        {
                            await BGG.UpdateCollection(cookie.Name, null, new List<Game>() { BGGGame }, false, false);
                        }
                        
                    }
                    BGGGameLinked(BGGGame);

                    if (sender is ListView list)
                    {
                        list.ItemSelected -= BGGGameSearch_ItemSelected; //Only need to select the item once
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
            finally
            {
                BGGLinkLoader.IsRunning = false;
            }
        }

        /// <summary>
        /// An empty title returns at once. Otherwise the button stays disabled while the search
        /// page loads its results and is pushed, and finally turns it back on on every path. The
        /// selection handler is attached before the push so a pick reaches
        /// BGGGameSearch_ItemSelected.
        /// </summary>
        private async void btnBGG_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(Game.Title))
                {
                    return;
                }
                else
                {
                    (sender as Button).IsEnabled = false;
                    var BGGSearch = new BGGGameSearch(Game.Title);
                    BGGSearch.listView.ItemSelected += BGGGameSearch_ItemSelected;
                    await BGGSearch.InitialiseAsync();
                    await Navigation.PushAsync(BGGSearch, false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }

        }

        private async void ButtonGenerateRoundScores_Clicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Pushes the tag list for this game; no result is read back here.
        /// </summary>
        private async void btnEditTags_Clicked(object sender, EventArgs e)
        {
            TagListPage tgs = new TagListPage(Game);
            await Navigation.PushAsync(tgs, false);
        }

        private void ButtonGenerateTags_Clicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The colour button sits in a round's row, so its BindingContext is that Round, and the
        /// picker is given that round to edit.
        /// </summary>
        private async void ColourButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if(sender is Button btn)
                {
                    if(btn.BindingContext is Round rnd)
                    {
                        var clr = new Controls.ColourPicker(rnd);
                        await Navigation.PushAsync(clr, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// With a base game, the lookup covers the base game plus all its expansions, loading them
        /// from the database when missing. Otherwise it covers only this game's expansions, not the
        /// game itself. Duplicate IDs are skipped.
        /// </summary>
        private async void CopyFromBase_Clicked(object sender, EventArgs e)
        {
            try
            {
                List<int> ids = new List<int>();
                if (baseGame != null)
                {
                    ids.Add(baseGame.ID);
                    if (baseGame.Expansions.IsNullOrEmpty())
                    {
                        baseGame.Expansions = App.Database.GetExpansions(baseGame.ID);
                    }
                    foreach (var expansion in baseGame.Expansions)
                    {
                        if (!ids.Contains(expansion.ID))
                        {
                            ids.Add(expansion.ID);
                        }
                    }
                }
                else
                {
                    if (!Game.Expansions.IsNullOrEmpty())
                    {
                        foreach (var expansion in Game.Expansions)
                        {
                            if (!ids.Contains(expansion.ID))
                            {
                                ids.Add(expansion.ID);
                            }
                        }
                    }
                }
                var scoresheets = App.Database.GetScoreSheets(ids);
                // Each sheet name gets its game's title appended so sheets from different games
                // can be told apart; for example a sheet "Standard" from an expansion titled "X"
                // is listed as "Standard (X)".
                foreach (var ss in scoresheets)
                {
                    if (baseGame != null)
                    {
                        if (baseGame.ID == ss.GameID)
                        {
                            ss.Name = ss.Name + " (" + baseGame.Title + ")";
                        }
                        else
                        {
                            var baseexp = baseGame.Expansions.FirstOrDefault(ga => ga.ID == ss.GameID);
                            if(baseexp != null)
                            {
                                ss.Name = ss.Name + " (" + baseexp.Title + ")";
                            }
                        }
                    }
                    else if (!Game.Expansions.IsNullOrEmpty())
                    {
                        if (Game.ID == ss.GameID)
                        {
                            ss.Name = ss.Name + " (" + Game.Title + ")";
                        }
                        else
                        {
                            var exp = Game.Expansions.FirstOrDefault(ga => ga.ID == ss.GameID);
                            if(exp != null)
                            {
                                ss.Name = ss.Name + " (" + exp.Title + ")";
                            }
                        }
                    }
                }
                var names = new List<string>();
                // The sheet being edited is left out by ID, so it cannot be copied onto itself.
                foreach (var ss in scoresheets)
                {
                    if (ss.ID != this.ScoreSheet.ID)
                    {
                        names.Add(ss.Name);
                    }
                }
                // The action sheet returns "Cancel" for its cancel button and null when dismissed;
                // both leave the sheet unchanged.
                var action = await DisplayActionSheet("Scoresheets", "Cancel", null, names.ToArray());
                if (action != null && action != "Cancel")
                {
                    // The chosen entry is found by its decorated name, taking the first match. Its
                    // settings are copied into the current sheet, the rounds are rebound, and the
                    // stepper follows the new count when the sheet has rounds.
                    this.ScoreSheet.CopyFrom(scoresheets.First(ss => ss.Name == action));
                    this.ScoreSheet.OnPropertyChanged("Rounds");
                    if (this.ScoreSheet.HasRounds)
                    {
                        roundCount.Value = this.ScoreSheet.Rounds.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Deleting is refused when this is the only sheet, when the active play uses it, or when
        /// stored plays use it. Only after all three checks and a confirmation is it deleted from
        /// storage and removed from ScoreSheets.
        /// </summary>
        private async void deleteScoresheet_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (ScoreSheets.Count <= 1)
                {
                    await DisplayAlert("Cannot Delete", "Cannot delete the only scoresheet defined for a game.", "OK");
                    return;
                }
                if(App.ActivePlay?.ScoreSheet != null && App.ActivePlay.ScoreSheet.ID == this.ScoreSheet.ID)
                {
                    await DisplayAlert("Cannot Delete", "There is an active play using this scoresheet. Discard that play first before deleting this scoresheet.", "OK");
                    return;
                }
                int usage = App.Database.GetScoreSheetUsage(this.ScoreSheet.ID);
                if(usage > 0)
                {
                    await DisplayAlert("Cannot Delete", "Cannot delete a scoresheet which has plays assigned to it.", "OK");
                    return;
                }
                if (await DisplayAlert("Delete Scoresheet", "Are you sure you want to delete this scoresheet?", "Yes", "No"))
                {
                    this.ScoreSheet.Delete();
                    ScoreSheets.Remove(this.ScoreSheet);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The prompt is prefilled with the current name and returns null on Cancel, which changes
        /// nothing.
        /// </summary>
        private async void editScoresheet_Clicked(object sender, EventArgs e)
        {
            string result = await DisplayPromptAsync("Rename Scoresheet", "", "OK", "Cancel", "Scoresheet Name", -1, null, this.ScoreSheet.Name);
            if(result != null)
            {
                if (string.IsNullOrEmpty(result))
                {
                    await DisplayAlert("No Name", "Please enter a name.", "OK");
                    return;
                }
                // "cancel" in any case is refused because names are offered in
                // CopyFromBase_Clicked's action sheet, where a "Cancel" result is read as the
                // cancel button.
                if (result.Trim().ToLower().Equals("cancel"))
                {
                    await DisplayAlert("Invalid Name", "Scoresheet cannot be named 'cancel'.", "OK");
                    return;
                }
                // Case-insensitive on the trimmed input, and only against other sheets of this
                // game; renaming a sheet to its own name passes.
                if (ScoreSheets.Any(ss => (ss.Name.ToLower().Equals(result.Trim().ToLower()) && ss.ID != this.ScoreSheet.ID && ss.GameID == Game.ID)))
                {
                    await DisplayAlert("Scoresheet Exists", "A scoresheet with this name already exists for this game.", "OK");
                    return;
                }
                // Removing and reinserting at the same index makes the ObservableCollection raise
                // change events, so bound views show the new name. The sheet is then selected
                // again so the page still points at it.
                int indx = ScoreSheets.IndexOf(this.ScoreSheet);
                var ss = this.ScoreSheet;
                ss.Name = result.Trim();
                ScoreSheets.Remove(ss);
                ScoreSheets.Insert(indx, ss);
                this.ScoreSheet = ss;
            }
        }

        private async void HelpCopyFrom_Clicked(object sender, EventArgs e)
        {
            string help = "Create a new scoresheet and copy the settings from the selected scoresheet.\n" +
                "This is useful for creating expansion scoresheets which share most of the same properties or for removing rounds from a scoresheet which has existing plays already assigned to it.";
            await DisplayAlert("Copy From...", help, "OK");
        }

        private async void HelpFindBGG_Clicked(object sender, EventArgs e)
        {
            string help = "This will display a search result from BoardGameGeek using the game title entered. Matching a game with its BoardGameGeek entry is required for logging plays to BGG for that game.\n\n" +
                "This will also provide extra game data for this game such as box art, min and max player counts and play duration (as stated by the game).";
            await DisplayAlert("Find on BoardGameGeek", help, "OK");
        }

        private async void HelpGroup_Clicked(object sender, EventArgs e)
        {
            string help = "Select games to be added to this game group. Games in the same group can be more easily assigned as expansions to each other when recording plays.\n\n" +
                "PelveRa purposefully does not have a concept of game hierarchy (ie, Base Game & Expansions); Any game can be played as a base game and any game can be assigned as an expansion play to any other game. This is done to support games like Dominion where some expansions can be stand alone.";
            await DisplayAlert("Game Group", help, "OK");
        }

        private async void HelpHasPoints_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Has Points", "Defines whether or not you can record points for this game. If true you will then be able to set a win condition. If false, all stats related to points are hidden.", "OK");
        }

        private async void HelpIsCoop_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Is Co-op", "All players win or lose together. Win stats will be shown as players vs game.", "OK");
        }

        private async void HelpRounds_Clicked(object sender, EventArgs e)
        {
            string help = "Create a custom scoresheet by defining any number of rounds. Rounds can be actual game rounds for games such as Sushi Go and Jaipur, or they can be scoring rounds/categories for games like 7 Wonders.\n" +
                "Each round can be given a name and a colour.";
            await DisplayAlert("Rounds", help, "OK");
        }

        /// <summary>
        /// Explains the two round totals: Aggregate sums each player's round scores, and Best Of
        /// counts the rounds each player won.
        /// </summary>
        private async void HelpRoundType_Clicked(object sender, EventArgs e)
        {
            string help = "Aggregate: This can be used to create scoresheets which consist of multiple scoring rounds. The total score for each player will be the sum of each round. Eg 7 Wonders, rounds could be Military, Science, Wonders etc.\n\n" +
                "Best Of: This is used for games which are played across multiple rounds. The total score for each player is the number of rounds won. Eg Jaipur where the winner is best of 3 rounds.";
            await DisplayAlert("Total Round Score", help, "OK");
        }

        private async void HelpScoresheet_Clicked(object sender, EventArgs e)
        {
            string help = "This is a list of scoresheets assigned to this game. Each game can have multiple scoresheets. This is useful in the case of different game modes. When creating a Play you will be able to switch between all scoresheets assigned to that game. " +
                "In addition to this, you will also be able to switch to scoresheets assigned to any expansions added to that Play. Therefore, scorsheets which differ across expansions can be created in the expansion game's properties.\n\n" +
                "Edit: Edit the name of the current scoresheet.\n\n" +
                "Copy to New: Create a new scoresheet and copy the settings of this scoresheet to it. You will be prompted to give the new scoresheet a name.\n\n" +
                "Delete: Delete this scoresheet. Note, you cannot delete this scoresheet if it is the only one assigned to this game.";
            await DisplayAlert("Scoresheet", help, "OK");
        }

        private async void HelpSingleScore_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Single Score", "Set this setting to true to have all players share a single score. You will only need to set a single score on the scoresheet when recording a play and all players will be assigned that score.", "OK");
        }

        private async void HelpStartPlayer_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Allow Choosing Start Player", "If unchecked it will hide the option to choose a start player when creating a play.", "OK");
        }

        private async void HelpWinCondition_Clicked(object sender, EventArgs e)
        {
            string help = "Manual: PelveRa will never automatically assign the winner based on score.\n\n" +
                "Highest Score: PelveRa will automatically assign the winner as the player with the highest score as points are entered.\n\n" +
                "Lowest Score: PelveRa will automatically assign the winner as the player with the lowest score as points are entered.\n\n" +
                "No Winner: No winner can be assigned for this game. All win related stats will be hidden.\n\n" +
                "Target Score: Set a target score for each play. Any player who exceeds this score wins.";
            await DisplayAlert("Win Condition", help, "OK");
        }

        /// <summary>
        /// Runs when the expansions panel is tapped; the selection page is given Game itself to
        /// work on.
        /// </summary>
        private async void OnAddExpansionsClicked()
        {
            try
            {
                var page = new ExpansionSelectPage(Game);
                await Navigation.PushAsync(page, false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Leaves the page without calling Save; nothing is written to the database here.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e)
        {
            try
            {
                await Navigation.PopAsync(false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Null from the prompt is Cancel. A new sheet with the trimmed name takes a copy of the
        /// current sheet's settings and is added and selected, and the ScoreSheet setter then moves
        /// the stepper to its round count.
        /// </summary>
        private async void OnCopyClicked(object sender, EventArgs e)
        {
            try
            {
                string result = await DisplayPromptAsync("New Scoresheet", "", "OK", "Cancel", "Scoresheet Name", -1, null, "");
                if (result != null)
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        await DisplayAlert("No Name", "Please enter a name.", "OK");
                        return;
                    }
                    if (ScoreSheets.Any(ss => ss.Name.ToLower().Equals(result.Trim().ToLower()) && ScoreSheet.ID > 0 && ss.GameID == Game.ID))
                    {
                        await DisplayAlert("Scoresheet Exists", "A scoresheet with this name already exists for this game.", "OK");
                        return;
                    }
                    var ss = new ScoreSheet(result.Trim());
                    ss.CopyFrom(ScoreSheet);
                    ScoreSheets.Add(ss);
                    ScoreSheet = ss;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// A game that was never stored just closes the page. A stored game is deleted only when no
        /// active play uses it, it has no plays or expansion plays, and the user confirms. The root
        /// MainPage is then told to refresh its games and the stack returns to the root.
        /// </summary>
        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            try
            {
                if(Game.ID == 0)
                {
                    await Navigation.PopAsync(false);
                    return;
                }
                if (App.ActivePlay?.Game != null && App.ActivePlay.GameID == this.Game.ID)
                {
                    await DisplayAlert("Cannot Delete", "There is an active play of this game. Discard that play first before deleting this game.", "OK");
                    return;
                }
                int usage = App.Database.GetGameUsage(this.Game.ID);
                if(usage > 0)
                {
                    await DisplayAlert("Cannot Delete", "Cannot delete this game because it has plays assigned to it.", "OK");
                    return;
                }
                var expansionPlays = App.Database.GetExpansionPlays(Game);
                if (expansionPlays.Count > 0)
                {
                    await DisplayAlert("Cannot Delete", "Cannot delete this game because it has expansion plays assigned to it.", "OK");
                    return;
                }
                
                if (!await DisplayAlert("Delete Game", "Are you sure you want to delete this game?", "Yes", "No"))
                {
                    return;
                }
                
                Game.Delete();
                MessagingCenter.Send((MainPage)App.RootPage, "RefreshGames");
                await Navigation.PopToRootAsync();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// A null result means the popup closed without one and the notes stay as they were. Text
        /// that is only whitespace clears the notes to null, and any other text is stored
        /// untrimmed.
        /// </summary>
        private async void OnNotesClicked()
        {
            string result = await Navigation.ShowPopupAsync(new PelveRa.Popups.GameNotes(this.Game.Notes)) as string;
            if (result != null)
            {
                if (string.IsNullOrEmpty(result.Trim()))
                {
                    this.Game.Notes = null;
                }
                else
                {
                    this.Game.Notes = result;
                }
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            await this.Save();
        }

        /// <summary>
        /// The stepper value is a double and is parsed from its text, so 3 becomes "3" and is used,
        /// while a fractional value fails the parse and changes nothing.
        /// </summary>
        private async void roundCount_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (int.TryParse(e.NewValue.ToString(), out int value))
            {
                Round? added = null;
                int count = ScoreSheet.Rounds.Count;
                // Rounds are added until the count reaches the value; for example going from 2 to
                // 5 adds three unnamed rounds. The last one added is scrolled into view.
                if (value > count)
                {
                    for (int i = count; i < value; i++)
                    {
                        added = ScoreSheet.AddRound("");
                    }
                }
                else if (value < count)
                {
                    // Only the last round is checked. If it is stored and used by plays, the
                    // stepper goes back up by one, which fires this handler again with a value
                    // equal to the count, so nothing changes. Otherwise RemoveRound is called
                    // count minus value times.
                    var lastrd = ScoreSheet.Rounds[ScoreSheet.Rounds.Count - 1];
                    if (lastrd.ID > 0)
                    {
                        if (App.Database.GetRoundUsage(lastrd.ID) > 0)
                        {
                            await DisplayAlert("Cannot Remove", "Rounds cannot be removed from this scoresheet since they are being used by recorded plays. Create a new copy of this scoresheet first.", "OK");
                            roundCount.Value += 1;
                            return;
                        }
                    }
                    for (int i = count; i > value; i--)
                    {
                        ScoreSheet.RemoveRound();
                    }
                }
                if(added != null)
                {
                    listRounds.ScrollTo(added, ScrollToPosition.End, false);
                }
                // Rebinds HasRounds on every valid stepper change, including when no round was
                // added or removed.
                ScoreSheet.OnPropertyChanged("HasRounds");
            }
        }

        /// <summary>
        /// Runs each check in order and returns at the first one that fails, so nothing is saved
        /// when the title is empty or already taken.
        /// </summary>
        private async Task Save()
        {
            try
            {
                if (string.IsNullOrEmpty(Game.Title))
                {
                    await DisplayAlert("No Title", "No title has be entered for this game.", "OK");
                    return;
                }
                // Uniqueness is checked only for a new game: the title is compared in lower case,
                // and the BGG ID only when it is above zero.
                if (Game.ID == 0 && DatabaseBase.Database.ExecuteScalar<int>("Select Count(Title) From Game Where lower(Title) == ?", Game.Title.ToLower()) > 0)
                {
                    await DisplayAlert("Game Exists", "A game with this name already exists.", "OK");
                    return;
                }
                if(Game.ID == 0 && Game.BGGID > 0 && DatabaseBase.Database.ExecuteScalar<int>("Select Count(BGGID) From Game Where BGGID == ?", Game.BGGID) > 0)
                {
                    await DisplayAlert("Game Exists", "A game with this BGG ID already exists.", "OK");
                    return;
                }
                // Only the selected sheet is checked, and only when both it and the game are
                // already stored.
                if (Game.ID > 0 && ScoreSheet != null && ScoreSheet.ID > 0)
                {
                    var existing = App.Database.GetRounds(ScoreSheet.ID);
                    // Copy From replaces the rounds with new ones, so a stored round can be missing
                    // even when the count did not go down; any stored round not in the list is
                    // checked.
                    if (existing.Any(rnd => !ScoreSheet.Rounds.Any(r => r.ID == rnd.ID)))
                    {
                        var removed = existing.Where(rnd => !ScoreSheet.Rounds.Any(r => r.ID == rnd.ID));
                        // Each stored round that is gone from the list is deleted at once if no
                        // play uses it. The first one in use stops the save with an alert.
                        foreach(Round rem in removed)
                        {
                            if(App.Database.GetRoundUsage(rem.ID) > 0)
                            {
                                await DisplayAlert("Cannot Save", "Rounds cannot be removed from this scoresheet since they are being used by recorded plays. Create a new copy of this scoresheet via the top menu first.", "OK");
                                return;
                            }
                            else
                            {
                                App.Database.DeleteItem(rem);
                            }
                        }
                    }
                }

                // The game takes the page's current list, so added, renamed and deleted sheets are
                // what gets saved.
                Game.ScoreSheets = ScoreSheets.ToList();
                try
                {
                    // BoardGameGeek data is fetched again only when an earlier update left an
                    // error; any exception is swallowed so that step never stops the save.
                    if(!string.IsNullOrEmpty(Game.UpdateDataError))
                    {
                        await BGG.UpdateGameData(null, new List<Game>() { Game }, 3);
                    }
                }
                catch { }

                // A changed ownership flag marks the game as out of sync with the BGG collection.
                if(isOwnedOriginal != this.Game.IsOwned)
                {
                    Game.IsCollectionSynced = false;
                }
                await Game.SaveInTransaction(baseGame);


                Achievement.Check<GameAchievment>();
                // Only the expansion constructor sets expansionList. The saved game is added to
                // it, and to the base game's expansions unless one with the same ID is already
                // there.
                if (expansionList != null)
                {
                    expansionList.Add(this.Game);
                    if(baseGame != null)
                    {
                        if(baseGame.Expansions == null)
                        {
                            baseGame.Expansions = new List<Game>();
                        }
                        if (!baseGame.Expansions.Any(g => g.ID == Game.ID))
                        {
                            baseGame.Expansions.Add(Game);
                        }
                    }
                }

                // The page closes before the collection status is sent. AutoLog is on when the
                // preference is absent. The status and sync images are refreshed afterwards so any
                // view bound to this Game redraws them.
                MessagingCenter.Send((MainPage)App.RootPage, "RefreshGames");
                await Navigation.PopAsync(false);

                if (Preferences.Get("AutoLog", true))
                {
                    await BGG.SetCollectionStatus(Game);
                }
                this.Game.OnPropertyChanged("StatusImage");
                this.Game.OnPropertyChanged("SyncImage");
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Loads the game's data and, when it has a BGGID, fills the same ID, year and player
        /// labels that BGGGameLinked sets.
        /// </summary>
        public async Task InitialiseAsync()
        {
            await Game.LoadDataAsync();
            if (Game.BGGID > 0)
            {
                lblBGGID.Text = $"#{Game.BGGID} ({Game.Year})";
                lblPlayers.Text = $"{Game.MinPlayers}-{Game.MaxPlayers} players";
            }
        }

        private async void HelpNotes_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Notes", "You can enter any notes here you like to be viewed when setting up a play of this game. For example, you can note the setup instructions or commonly looked up rules.", "OK");
        }

        /// <summary>
        /// Pressing Enter in a round's name moves focus to the next round in the list. Rounds are
        /// matched by Name, so with two rounds of the same name focus goes to the round after the
        /// first of them. Completing the last round leaves no round focused.
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
        {
            if(sender is Entry ent)
            {
                if (ent.BindingContext is Round rnd)
                {
                    bool getNext = false;
                    foreach (var obj in listRounds.ItemsSource)
                    {
                        if (obj is Round r)
                        {
                            if (getNext)
                            {
                                r.IsFocused = true;
                                return;
                            }
                            if (r.Name.Equals(rnd.Name))
                            {
                                getNext = true;
                                r.IsFocused = false;
                            }
                        }   
                    }
                }   
            }
        }
        #endregion
    }
}
