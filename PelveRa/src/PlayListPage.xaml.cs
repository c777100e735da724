/*
 * Shows a list of plays, either for one game, player or location passed to the constructor, or for
 * all plays when none is passed, optionally narrowed further to a given set of play IDs. Refresh
 * loads the plays from the database on a background thread, and then SetItemSource builds what is
 * shown: it applies the expansion and not-synced toggles, the search text and the player filter in
 * that order, and groups the result by date string for the grouped ListView. SetItemSource is the
 * one place that rebuilds ItemsSource; the toggle setters, search handlers, OnAppearing and
 * Refresh all call it, and they share the plays, filteredPlays and cached score fields. The page
 * also slides a floating play button on scroll and opens the new-play flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PelveRa.Popups;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using Xamarin.Forms.Xaml;
using System.Timers;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        #region Private Members
        /// <summary>
        /// Refresh picks its database query by the runtime type of this value; the parameterless
        /// constructor leaves it null, so all plays are loaded.
        /// </summary>
        private Base Object { get; set; } // this is passed in and can be a game, player or location
        /// <summary>
        /// Set by the RefreshPlays message and consumed in OnAppearing, so a reload waits until the
        /// page is shown again.
        /// </summary>
        private bool needsUpdating = false;
        /// <summary>
        /// The full result of the last Refresh, before any filtering. Refresh replaces it with an
        /// empty list before querying.
        /// </summary>
        private IEnumerable<Play> plays;
        /// <summary>
        /// The filtered plays that are currently shown. This is also the list handed to
        /// PlayStatsPage when a row is tapped.
        /// </summary>
        private IEnumerable<Play> filteredPlays;
        /// <summary>
        /// Scores grouped by PlayID. Refresh sets this to null, and SetItemSource loads it again
        /// the first time the player filter needs it.
        /// </summary>
        ILookup<int, PlayerScore> playerScores;
        private DateTime lastSearch = DateTime.Now;
        /// <summary>
        /// A null value means no restriction, as shown by the PlayIDs == null test in Refresh.
        /// </summary>
        public List<int> PlayIDs; // used for multiselect filtering
        #endregion

        #region Properties
        /// <summary>
        /// Stays null until PlayerFilter_Clicked creates it. The same instance is edited by
        /// PlayerMultiSelectPage and checked with HasChanged in OnAppearing.
        /// </summary>
        public PlayerFilter PlayerFilter { get; set; }

        private bool notSynced = false;
        /// <summary>
        /// A bound toggle. The plays are filtered again only when the value actually changes.
        /// </summary>
        public bool NotSynced
        {
            get { return notSynced; }
            set
            {
                if (notSynced != value)
                {
                    notSynced = value;
                    OnPropertyChanged(nameof(NotSynced));
                    SetItemSource();
                }
            }
        }

        private bool hasExpansion = false;
        /// <summary>
        /// Combined with NotSynced as an OR in SetItemSource, so a play that matches either ticked
        /// toggle is kept.
        /// </summary>
        public bool HasExpansion
		{
            get { return hasExpansion; }
            set
            {
                if (hasExpansion != value)
                {
                    hasExpansion = value;
                    OnPropertyChanged(nameof(HasExpansion));
                    SetItemSource();
                }
            }
        }

        /// <summary>
        /// Reads the login state on each get. No change notification is raised for it here.
        /// </summary>
        public bool ShowSyncStatus
        {
            get { return Data.BGG.IsLoggedIn; }
        }

        /// <summary>
        /// Refresh raises the change notification for this once the plays are loaded.
        /// </summary>
        public bool NotEmpty
        {
            get { return !plays.IsNullOrEmpty(); }
        }
        #endregion


        #region Constructor
        /// <summary>
        /// Page for all plays: Object stays null and the play button keeps its default label.
        /// </summary>
        public PlayListPage()
        {
            InitializeComponent();
            BindingContext = this;

            // Marks the list as stale instead of reloading straight away.
            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", (sender) =>
            {
                needsUpdating = true;
            });

            ICommand refreshCommand = new Command(async () =>
            {
                await Refresh();
            });

            listView.RefreshCommand = refreshCommand;
        }

        /// <summary>
        /// Page scoped to a game, player or location. When playIDs is given, only those plays are
        /// listed.
        /// </summary>
        public PlayListPage(Base obj, List<int> playIDs = null)
        {
            InitializeComponent();
            BindingContext = this;
            Object = obj;
            PlayIDs = playIDs;

            MessagingCenter.Subscribe<MainPage>(this, "RefreshPlays", (sender) =>
            {
                needsUpdating = true;
            });

            ICommand refreshCommand = new Command(async () =>
            {
                await Refresh();
            });

            listView.RefreshCommand = refreshCommand;

            playButtonText.Text = "Play This";
        }
        #endregion


        protected override async void OnAppearing()
        {
            // Skips the first appearance after a resume, including the base call and any reload.
            // It clears the flag so later appearances run normally.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            // Reloads when nothing is loaded yet, when a RefreshPlays message arrived, or when no
            // ItemsSource is set. Refresh clears the spinner turned on here.
            if (plays.IsNullOrEmpty() || needsUpdating || listView.ItemsSource == null)
            {
                needsUpdating = false;
                listView.IsRefreshing = true;
                await Refresh();
            }

            // The label is reset to "..." on every appearance and is replaced only when the filter
            // has changed and has selections. For example, 3 selected players give "3 players" and
            // 1 gives "1 player".
            txtPlayerFilter.Text = "...";
            if (PlayerFilter != null && PlayerFilter.HasChanged())
            {
                var count = PlayerFilter.SelectedPlayers.Count;
                if (count > 0)
                {
                    var text = PlayerFilter.SelectedPlayers.Count.ToString() + " player";
                    if (count > 1)
                        text += "s";

                    txtPlayerFilter.Text = text;
                }

                SetItemSource();
            }
        }


        #region Control Events
        /// <summary>
        /// On a game-scoped page this starts a new play for that game; otherwise it opens
        /// single-select game selection. If an active play exists, a popup decides: Discard deletes
        /// it from the database and clears App.ActivePlay before continuing, GoTo opens the
        /// existing play, and any other result does nothing.
        /// </summary>
        async void NewPlayClicked(object sender, EventArgs e)
        {
            if (Object is Game game)
            {
                if (App.ActivePlay != null)
                {
                    var res = await Navigation.ShowPopupAsync(new ActivePlay(false));

                    if (res is ActivePlay.enActivePlayResult result)
                    {
                        switch (result)
                        {
                            case ActivePlay.enActivePlayResult.Discard:
                                App.Database.DeleteItem(App.ActivePlay);
                                App.ActivePlay = null;

                                var newPlayPage = new PlayPage(game);
                                // The new play page is initialised before navigation, so it is
                                // ready when shown.
                                await newPlayPage.InitialiseAsync(true);

                                App.RootPage.NavigateToPlayPage(newPlayPage);
                                break;
                            case ActivePlay.enActivePlayResult.GoTo:
                                App.MenuPage.ActivePlayClicked(false, true);
                                break;
                        }
                    }
                }
                else
                {
                    var newPlayPage = new PlayPage(game);
                    await newPlayPage.InitialiseAsync(true);

                    App.RootPage.NavigateToPlayPage(newPlayPage);
                }
            }
            else
            {
                if (App.ActivePlay == null)
                {
                    var page = new GameListPage(GameListPage.enscreenType.SingleSelect);
                    await Navigation.PushAsync(page, false);
                }
                else
                {
                    var res = await Navigation.ShowPopupAsync(new ActivePlay(false));

                    if (res is ActivePlay.enActivePlayResult result)
                    {
                        switch (result)
                        {
                            case ActivePlay.enActivePlayResult.Discard:
                                App.Database.DeleteItem(App.ActivePlay);
                                App.ActivePlay = null;

                                var page = new GameListPage(GameListPage.enscreenType.SingleSelect);
                                await Navigation.PushAsync(page, false);
                                break;
                            case ActivePlay.enActivePlayResult.GoTo:
                                App.MenuPage.ActivePlayClicked(false, true);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the stats page a list copy of the plays currently shown, falling back to all
        /// loaded plays when the filtered set is empty.
        /// </summary>
        async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is Play play)
            {
                if (filteredPlays.IsNullOrEmpty())
                    filteredPlays = plays;

                var page = new PlayStatsPage(play, filteredPlays.ToList());
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// A game-scoped page pops normally. Otherwise the press opens the flyout menu and is
        /// consumed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (Object is Game)
                return base.OnBackButtonPressed();

            App.RootPage.IsPresented = true;
            return true;
        }
        #endregion


        #region Methods
        /// <summary>
        /// Clears the cached scores so the player filter fetches fresh data. It runs the query off
        /// the UI thread and then updates bindings and the list on the main thread. Exceptions are
        /// logged.
        /// </summary>
        async Task Refresh()
        {
            try
            {
                playerScores = null;
                plays = new List<Play>();

                await Task.Run(() =>
                {
                    // Only the game query asks for date-descending order. The unscoped case loads
                    // every play and then keeps only those in PlayIDs in memory.
                    if (Object is Game game)
                        plays = App.Database.GetPlaysByGame(game.ID, filterPlays: PlayIDs, orderByDateDesc: true);
                    else if (Object is Player player)
                        plays = App.Database.GetPlaysByPlayer(player.ID, filterPlays: PlayIDs);
                    else if (Object is Location location)
                        plays = App.Database.GetPlaysByLocation(location.ID, filterPlays: PlayIDs);
                    else
                        plays = App.Database.GetPlays(true).Where(p => PlayIDs == null || PlayIDs.Contains(p.ID)).ToList();
                });

                // Property notifications and ItemsSource changes touch UI elements, so they are
                // posted to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(NotEmpty));
                    SetItemSource();
                    listView.IsRefreshing = false;
                });
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        void SetItemSource()
        {
            try
            {
                // With nothing loaded the list is hidden, and filteredPlays keeps its previous
                // value.
                if (plays.IsNullOrEmpty())
                {
                    listView.IsVisible = false;
                    return;
                }

                filteredPlays = plays;
                if (HasExpansion || NotSynced)
                {
                    // ExpansionPlayCount is a string. An empty value counts as no expansion play,
                    // while "2" parses to 2 and passes.
                    filteredPlays = filteredPlays.Where(p => (HasExpansion && !string.IsNullOrEmpty(p.ExpansionPlayCount) && int.Parse(p.ExpansionPlayCount) > 0) || (NotSynced && p.IsBGGSynced == false));
                }

                // Case-insensitive substring match on title, location or player string. Only when
                // searching are the results reordered, by date and then BGGID, both descending.
                if (!string.IsNullOrEmpty(searchBar.Text))
                    filteredPlays = filteredPlays.Where(p => p.GameTitle.ToLower().Contains(searchBar.Text.ToLower()) || p.LocationDisplayName.ToLower().Contains(searchBar.Text.ToLower()) || p.PlayerString.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(p => p.DateTime).ThenByDescending(p => p.BGGID);

                // Only do it if user has searched by player(s)
                if (PlayerFilter != null && !this.PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                {
                    // Prepares the key that the Exact case compares against.
                    this.PlayerFilter.SetSortedPlayerIDs();

                    // All scores are fetched in one call and reused for every play until the next
                    // Refresh.
                    if (playerScores == null)
                        playerScores = App.Database.GetPlayerScores().ToLookup(p => p.PlayID);

                    var newPlays = new List<Play>();
                    foreach (Play play in filteredPlays)
                    {
                        // Scores are attached to the play objects and stay there across later
                        // filter runs.
                        if (play.PlayerScores == null)
                            play.PlayerScores = playerScores[play.ID].ToList();

                        if (!play.PlayerScores.IsNullOrEmpty() && PlayerFilter != null && !PlayerFilter.SelectedPlayers.IsNullOrEmpty())
                        {
                            // With players A and B selected, a play with A and C passes Any only;
                            // a play with just A passes Any and Only; a play with A and B passes
                            // Any, All and Only. Exact compares the two SortedPlayerIDs strings.
                            switch (PlayerFilter.Type)
                            {
                                case PelveRa.PlayerFilter.enType.Exact:
                                    if (!string.Equals(play.SortedPlayerIDs, PlayerFilter.SortedPlayerIDs))
                                        continue;
                                    break;
                                case PelveRa.PlayerFilter.enType.All:
                                    var include = true;
                                    foreach (var p in this.PlayerFilter.SelectedPlayers)
                                    {
                                        if (!play.PlayerScores.Any(ps => ps.PlayerID == p.ID))
                                        {
                                            include = false;
                                            break;
                                        }
                                    }
                                    if (!include)
                                        continue;
                                    break;
                                case PelveRa.PlayerFilter.enType.Any:
                                    if (!play.PlayerScores.Any(ps => this.PlayerFilter.SelectedPlayers.Any(p => p.ID == ps.PlayerID)))
                                        continue;
                                    break;
                                case PelveRa.PlayerFilter.enType.Only:
                                    if (play.PlayerScores.Any(ps => !this.PlayerFilter.SelectedPlayers.Any(p => p.ID == ps.PlayerID)))
                                        continue;
                                    break;
                            }
                        }
                        else if(play.PlayerScores.IsNullOrEmpty())
                        {
                            continue;   // exclude Plays with no players if Player Filter is used
                        }

                        newPlays.Add(play);
                    }

                    filteredPlays = newPlays;
                }

                // A group is created on the first play with each DateString. Plays are added in
                // filteredPlays order, so each group keeps the order produced above.
                Dictionary<string, Group> dateGroups = new Dictionary<string, Group>();

                foreach (Play p in filteredPlays)
                {
                    if (!dateGroups.ContainsKey(p.DateString))
                        dateGroups.Add(p.DateString, new Group(p.DateString));

                    dateGroups[p.DateString].Add(p);
                }

                listView.IsVisible = true;
                listView.ItemsSource = dateGroups.Values;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }
        #endregion


        #region Animation
        /// <summary>
        /// The scroll offset from the previous Scrolled event.
        /// </summary>
        double prevY;
        /// <summary>
        /// Set true once the offset grows by more than 10 and false once it shrinks by more than
        /// 20, so the animations run only when the direction flips.
        /// </summary>
        bool lastDirectionWasUp;
        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (lastDirectionWasUp == false)
                {
                    playButton.Source = "play.png";
                    // Slides the button 55 units right and then hides its label. The reverse
                    // branch slides it back and fades the label in.
                    await playButton.TranslateTo(55, 0, 250, Easing.Linear);
                    await playButtonText.FadeTo(0, 10, Easing.Linear);
                }
                lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - prevY) > 20)
            {
                if (lastDirectionWasUp == true)
                {
                    await playButton.TranslateTo(0, 0, 250, Easing.Linear);
                    playButton.Source = "playBlank.png";
                    await playButtonText.FadeTo(1, 500, Easing.Linear);
                }
                lastDirectionWasUp = false;
            }
            prevY = e.ScrollY;
        }
        #endregion


        #region Search
        /// <summary>
        /// Marks that a text change is still waiting to be applied by the timer.
        /// </summary>
        bool pendingSearch = false;
        /// <summary>
        /// Stays null when no deferred search is running. It is created on a text change and torn
        /// down once it fires or the search runs directly.
        /// </summary>
        System.Timers.Timer searchTimer;

        /// <summary>
        /// When the time check holds, filtering is deferred: a 550 ms timer is started if none is
        /// running, and the change is flagged for SearchTimer_Elapsed. Otherwise the timer is torn
        /// down, the time is recorded and the list is filtered at once.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                if (searchTimer == null)
                {
                    searchTimer = new System.Timers.Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }

                pendingSearch = true;
                return;
            }

            searchTimer.Stop();
            searchTimer.Elapsed -= SearchTimer_Elapsed;
            searchTimer = null;
            pendingSearch = false;
            lastSearch = DateTime.Now;

            SetItemSource();
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so SetItemSource is posted to the main thread. The
        /// timer is stopped and detached so the next text change starts a fresh one.
        /// </summary>
        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    SetItemSource();
                });
            }
        }
        #endregion


        #region Filter
        /// <summary>
        /// Shows or hides the filter panel and swaps the expand and collapse icon to match.
        /// </summary>
        private void Filter_Clicked(object sender, EventArgs e)
        {
            pnlFilters.IsVisible = !pnlFilters.IsVisible;

            if (pnlFilters.IsVisible)
            {
                expandImg.Source = "collapse.png";
            }
            else
            {
                expandImg.Source = "expand.png";
            }
        }

        /// <summary>
        /// Creates the filter on first use with an empty Any selection. Because the same instance
        /// goes to the selection page, OnAppearing sees its edits through HasChanged.
        /// </summary>
        private async void PlayerFilter_Clicked(object sender, EventArgs e)
        {
            if(PlayerFilter == null)
            {
                this.PlayerFilter = new PlayerFilter() {Type = PelveRa.PlayerFilter.enType.Any, SelectedPlayers = new List<Player>() };
            }

            var pmsp = new PlayerMultiSelectPage(this.PlayerFilter);
            await Navigation.PushAsync(pmsp, false);
        }
        #endregion
    }
}
