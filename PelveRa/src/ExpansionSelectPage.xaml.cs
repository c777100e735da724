/*
 * Shows the other games in two list sections, "In Group" and "Collection", and serves two modes:
 * editing which games count as expansions of a base game, or picking which of those games were
 * used as expansions in one play. Update loads the games once, wraps each eligible one in a
 * SelectableGame, and files it into the persistent group or collection. It then publishes sorted
 * copies of both sections as the list's ItemsSource. Taps move entries between sections or toggle
 * their play selection, the search bar narrows the shown copies, and scrolling slides the add
 * button in or out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class ExpansionSelectPage : ContentPage
    {
        /// <summary>
        /// Loaded from the database on the first Update and reused afterwards. OnItemAdded also
        /// passes this same list to GamePage.
        /// </summary>
        private List<Game> games;
        /// <summary>
        /// Persistent sections that accumulate SelectableGame wrappers across Update calls.
        /// ItemsSource only ever receives filtered and sorted copies of them, never these
        /// instances.
        /// </summary>
        private GameGroup group;
        private GameGroup collection;
        /// <summary>
        /// The game whose expansions are edited, or the game of the play in play mode.
        /// </summary>
        private Game baseGame;
        /// <summary>
        /// Non-null only when the page was opened for a play, and that switches Info and tap
        /// handling into play mode.
        /// </summary>
        private Play play;

        /// <summary>
        /// Set true when ScrollY grows and false when it shrinks, so the add-button animation runs
        /// only on a change of direction.
        /// </summary>
        private bool lastDirectionWasUp;
        private double prevY;

        /// <summary>
        /// Stays false until the first Update loads the games. Update raises the change on the main
        /// thread once the list is filled.
        /// </summary>
        public bool NotEmpty => !games.IsNullOrEmpty();
        public string Info
        {
            get
            {
                if (play != null)
                    return "Select games do be recorded as expansion plays for this play. Games can be added to a group via the Edit Game screen for easier access.";
                else
                    return "Select games to be added to this game group. Games in the same group can be assigned as expansions to each other when recording plays. Add a new game using the button in the bottom right.";
            }
        }

        public ExpansionSelectPage(Game game)
        {
            InitializeComponent();
            searchBar.BindingContext = this;
            baseGame = game;
            group = new GameGroup("In Group");
            collection = new GameGroup("Collection");
        }

        /// <summary>
        /// Play mode. Info is raised after play is assigned so the search bar's binding reads the
        /// play-specific text.
        /// </summary>
        public ExpansionSelectPage(Play play)
        {
            InitializeComponent();
            searchBar.BindingContext = this;
            baseGame = play.Game;
            this.play = play;
            OnPropertyChanged("Info");
            group = new GameGroup("In Group");
            collection = new GameGroup("Collection");
        }

        protected override void OnAppearing()
        {
            // A resume clears the flag and skips both base.OnAppearing and the refresh.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();
            Update();
        }

        private void Update()
        {
            try
            {
                // Both loads are lazy, so later Updates reuse the cached data and only wrap games
                // not yet present in either section.
                if (baseGame.Expansions == null)
                    baseGame.Expansions = App.Database.GetExpansions(baseGame.ID);

                if (games == null)
                    games = App.Database.GetGamesWithPlayDetails();

                foreach (Game game in games)
                {
                    // Skips the base game itself and any game already wrapped, which keeps
                    // repeated Updates from adding duplicate rows.
                    if (game.ID != baseGame.ID && !group.Any(g => g.Game == game) && !collection.Any(g => g.Game == game))
                    {
                        // A game is eligible when either side has no group (GroupID <= 0) or both
                        // share one. For example, base 3 with game 5 is hidden, while base 3 with
                        // game 0 or 3 is shown.
                        if ((baseGame.GroupID <= 0 || game.GroupID <= 0 || game.GroupID == baseGame.GroupID))
                        {
                            SelectableGame sg = new SelectableGame() { Game = game };
                            // Membership means same positive group or already listed in the base
                            // game's expansions. Members are also added to Expansions, so joining
                            // a group implies being an expansion.
                            sg.IsInGroup = baseGame.GroupID > 0 && game.GroupID == baseGame.GroupID;

                            if (baseGame.Expansions?.FirstOrDefault(g => g.ID == game.ID) != null)
                                sg.IsInGroup = true;

                            if (play != null && play.ExpansionPlays?.FirstOrDefault(ep => ep.GameID == game.ID && ep.PlayID == play.ID) != null)
                                sg.Selected = true;

                            if (sg.IsInGroup)
                            {
                                group.Add(sg);
                                if (!baseGame.Expansions.Any(g => g.ID == game.ID))
                                    baseGame.Expansions.Add(game);
                            }
                            else
                            {
                                collection.Add(sg);
                            }
                        }
                    }
                }

                // Search here matches any substring, ignoring case. Rows sort selected first, then
                // by descending ID: A(selected, ID 2), B(ID 9), C(ID 4) come out as A, B, C.
                IEnumerable<SelectableGame> gTemp = new List<SelectableGame>();
                IEnumerable<SelectableGame> cTemp = new List<SelectableGame>();
                if (!string.IsNullOrEmpty(searchBar.Text))
                {
                    gTemp = group.Where(g => g.Game.Title.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID);
                    cTemp = collection.Where(g => g.Game.Title.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID);
                }
                else
                {
                    gTemp = group.OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID);
                    cTemp = collection.OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID);
                }

                // Fresh GameGroup copies keep filtering and sorting from changing the persistent
                // sections.
                var gg = new GameGroup("In Group");
                gg.AddRange(gTemp);
                var col = new GameGroup("Collection");
                col.AddRange(cTemp);

                // The list and the binding notifications are updated on the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    listView.ItemsSource = new List<GameGroup> { gg, col };
                    OnPropertyChanged("NotEmpty");
                    baseGame.OnPropertyChanged("ExpansionsEditString");
                });
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private async void OnItemAdded(object sender, EventArgs e)
        {
            try
            {
                // Opens GamePage for a new game with an empty title. When this page appears again,
                // OnAppearing runs Update unless the app is resuming.
                GamePage page = new GamePage(new Game(""), baseGame, games);
                await Navigation.PushAsync(page, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            object item = e.Item;
            if (item is SelectableGame game)
            {
                if (baseGame.Expansions == null)
                    baseGame.Expansions = new List<Game>();

                // Play mode only toggles ExpansionPlays and the row's Selected flag. It calls no
                // Update, so ordering stays as it is until the next refresh.
                if (play != null)
                {
                    // A selected row with an empty or null ExpansionPlays falls through to the
                    // select branch instead.
                    if (game.Selected && !play.ExpansionPlays.IsNullOrEmpty())
                    {
                        game.Selected = false;
                        // First throws if no entry matches this game and play ID.
                        play.ExpansionPlays.Remove(play.ExpansionPlays.First(ep => ep.GameID == game.Game.ID && ep.PlayID == play.ID));
                    }
                    else
                    {
                        game.Selected = true;
                        if (play.ExpansionPlays == null)
                            play.ExpansionPlays = new List<ExpansionPlay>();

                        // Guards against a second ExpansionPlay for the same game and play.
                        if (!play.ExpansionPlays.Any(ep => ep.Game.ID == game.Game.ID && ep.PlayID == play.ID))
                        {
                            ExpansionPlay ep = new ExpansionPlay(game.Game, play.ID);
                            play.ExpansionPlays.Add(ep);
                        }
                    }

                    play.OnPropertyChanged("ExpansionsString");
                    play.OnPropertyChanged("ExpansionsEditString");
                }
                else
                {
                    // Group mode toggles by ID in baseGame.Expansions, moves the wrapper between
                    // sections, then rebuilds the shown list via Update.
                    if (!baseGame.Expansions.Any(g => g.ID == game.Game.ID))
                    {
                        if (!baseGame.Expansions.Any(g => g.ID == game.Game.ID))
                            baseGame.Expansions.Add(game.Game);
                        if (!group.Contains(game))
                            group.Add(game);
                        if (collection.Contains(game))
                            collection.Remove(game);
                        Update();
                    }
                    else
                    {
                        baseGame.Expansions.Remove(baseGame.Expansions.First(g => g.ID == game.Game.ID));
                        if (group.Contains(game))
                            group.Remove(game);
                        if (!collection.Contains(game))
                            collection.Add(game);
                        Update();
                    }

                    // Lets bound views of the base game's expansion text refresh.
                    baseGame.OnPropertyChanged("ExpansionsString");
                    baseGame.OnPropertyChanged("ExpansionsEditString");
                }
            }
        }

        /// <summary>
        /// Filters the persistent sections by title prefix, ignoring case. This differs from
        /// Update's substring match, and filtered results keep section order without sorting.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchBar searchBar = (SearchBar)sender;
            List<SelectableGame> sorted = new List<SelectableGame>();
            List<SelectableGame> sorted2 = new List<SelectableGame>();
            // Cleared text restores both full sections in Update's sort order.
            if (string.IsNullOrEmpty(searchBar.Text))
            {
                sorted = group.OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID).ToList();
                sorted2 = collection.OrderByDescending(g => g.Selected).ThenByDescending(g => g.Game.ID).ToList();
            }
            else
            {
                sorted = group.Where(g => g.Game.Title.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).ToList();
                sorted2 = collection.Where(g => g.Game.Title.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Local lists that shadow the games field and leave the cache untouched.
            var games = new GameGroup("In Group");
            games.AddRange(sorted);
            var gamesToAdd = new GameGroup("Collection");
            gamesToAdd.AddRange(sorted2);

            listView.ItemsSource = new List<GameGroup>(new GameGroup[] { games, gamesToAdd });
        }

        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Thresholds apply to the change since the previous event, because prevY is updated on
            // every event. Going from prevY 100 to 115 slides the button 55 units right and hides
            // its text. Steady 5-unit steps never trigger either branch.
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (!lastDirectionWasUp)
                {
                    addButton.Source = "plus.png";
                    await addButton.TranslateTo(55, 0, 250, Easing.Linear);
                    await addButtonText.FadeTo(0, 10, Easing.Linear);
                }
                lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - prevY) > 20)
            {
                if (lastDirectionWasUp)
                {
                    await addButton.TranslateTo(0, 0, 250, Easing.Linear);
                    addButton.Source = "addBlank.png";
                    await addButtonText.FadeTo(1, 500, Easing.Linear);
                }
                lastDirectionWasUp = false;
            }
            prevY = e.ScrollY;
        }
    }
}
