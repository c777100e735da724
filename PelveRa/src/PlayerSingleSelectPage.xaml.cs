/*
 * Shows the players loaded from App.Database in a searchable, sortable list. When a player is
 * tapped, it is stored in the shared ShareMap's ImportTo, MappingChanged is set, and the page pops
 * back to the one beneath it. Update reloads the players field and calls SetItemSource, which
 * filters by the search text and orders by the current Sort to build the ListView's items.
 * Appearing, pull-to-refresh, search typing and sort choices all end in SetItemSource. Search
 * typing is batched through a 550 ms System.Timers.Timer whose callback hops back to the UI
 * thread, and scrolling slides the add button aside and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerSingleSelectPage : ContentPage
    {
        #region Properties

        /// <summary>
        /// Snapshot of the players from the last Update; it is null until the page first appears or
        /// is refreshed, which SetItemSource treats like an empty list.
        /// </summary>
        private List<Player> players;

        /// <summary>
        /// Shared object that receives the tapped player, so the page that pushed this one can read
        /// the choice after this page pops.
        /// </summary>
        private ShareMap map;

        /// <summary>
        /// Six list orders; the Desc variants sort from highest to lowest. LastPlayDesc is the
        /// first member, so it is the default and a fresh page lists the most recently played
        /// players first.
        /// </summary>
        private enum enSort
        {
            LastPlayDesc,
            LastPlay,
            Alpha,
            AlphaDesc,
            Count,
            CountDesc
        }

        private enSort Sort { get; set; }

        /// <summary>
        /// Raised by Update after each reload so bindings that use it re-read it.
        /// </summary>
        public bool NotEmpty => !(players.IsNullOrEmpty());

        #endregion

        #region Constructor

        public PlayerSingleSelectPage(ShareMap map)
        {
            this.InitializeComponent();

            // Making the page the search bar's binding context lets the bar's bindings resolve
            // against page members such as NotEmpty.
            this.searchBarPlayers.BindingContext = this;
            this.map = map;
        }

        #endregion

        #region Methods

        protected override void OnAppearing()
        {
            // IsResuming is a one-shot flag that is cleared here. A resume therefore skips both
            // base.OnAppearing and the reload, keeping the current list and search as they are.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }
            base.OnAppearing();

            try
            {
                this.Update();
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// Pull-to-refresh reloads from the database, then turns off the spinner that the ListView
        /// started.
        /// </summary>
        void listView_Refreshing(object sender, System.EventArgs e)
        {
            this.Update();
            ((ListView)sender).IsRefreshing = false;
        }

        /// <summary>
        /// Rebuilds the ListView items from players using the search bar text and Sort. Every Sort
        /// value has its own case with the same filter rules.
        /// </summary>
        void SetItemSource()
        {
            // With no players, the list is hidden and no query is built.
            if (players.IsNullOrEmpty())
            {
                this.listViewPlayers.IsVisible = false;
                return;
            }
            this.listViewPlayers.IsVisible = true;

            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    {
                        // Empty search text lists all players. A single character matches names
                        // that start with it, and longer text matches names that contain it
                        // anywhere, ignoring case. For example, "a" keeps "Anna" but not "Sam",
                        // while "am" keeps both "Sam" and "Amy".
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.LastPlayDateTime);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.LastPlayDateTime);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderByDescending(p => p.LastPlayDateTime);
                        break;
                    }
                case enSort.LastPlay:
                    {
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderBy(p => p.LastPlayDateTime);
                        break;
                    }
                case enSort.AlphaDesc:
                    {
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderByDescending(p => p.Name);
                        break;
                    }
                case enSort.Alpha:
                    {
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderBy(p => p.Name);
                        break;
                    }
                case enSort.CountDesc:
                    {
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderByDescending(p => p.PlayCount);
                        break;
                    }
                case enSort.Count:
                    {
                        if (!string.IsNullOrEmpty(this.searchBarPlayers.Text))
                        {
                            if (this.searchBarPlayers.Text.Length == 1)
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.StartsWith(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
                            else
                                this.listViewPlayers.ItemsSource = players.Where(p => p.Name.Contains(this.searchBarPlayers.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
                        }
                        else
                            this.listViewPlayers.ItemsSource = players.OrderBy(p => p.PlayCount);
                        break;
                    }
            }
        }

        /// <summary>
        /// Reads the full player list again, so players added or edited elsewhere show up. The
        /// notification runs before SetItemSource so bindings see the new emptiness state.
        /// </summary>
        void Update()
        {
            players = App.Database.GetPlayers();
            this.OnPropertyChanged(nameof(this.NotEmpty));
            this.SetItemSource();
        }

        async void OnPlayerAdded(object sender, EventArgs e)
        {
            try
            {
                // The new Player is opened without animation. When the editor is popped, this page
                // appears again and OnAppearing reloads the list.
                await this.Navigation.PushAsync(new PlayerEditPage(new Player()), false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        async void listViewPlayers_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Items that are not Player instances are ignored and leave the page open.
                Player player = e.Item as Player;
                if (player != null)
                {
                    // Both fields are written before the pop, so the underlying page finds them
                    // already set when it reappears.
                    map.ImportTo = player;
                    map.MappingChanged = true;
                    await this.Navigation.PopAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Time of the last search applied directly from a text change; it starts at page creation.
        /// </summary>
        private DateTime lastSearch = DateTime.Now;

        /// <summary>
        /// Set on each text change that goes to the timer; the timer callback applies the search
        /// only while this is true.
        /// </summary>
        private bool pendingSearch;

        /// <summary>
        /// Debounce timer, or null when none is running; at most one exists because a new one is
        /// made only when this is null.
        /// </summary>
        private Timer searchTimer;

        void SearchBarPlayers_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                // Later keystrokes within the burst reuse the running timer and only set
                // pendingSearch, so a burst of typing leads to one list rebuild after the timer
                // fires.
                if (this.searchTimer is null)
                {
                    this.searchTimer = new Timer(550);
                    this.searchTimer.Elapsed += this.SearchTimerPlayer_Elapsed;
                    this.searchTimer.Start();
                }
                pendingSearch = true;
            }
            else
            {
                // This branch discards the timer and pending flag and filters at once, recording
                // the time for the next comparison.
                this.searchTimer.Stop();

                this.searchTimer.Elapsed -= this.SearchTimerPlayer_Elapsed;
                this.searchTimer = null;

                this.pendingSearch = false;

                this.lastSearch = DateTime.Now;

                this.SetItemSource();
            }
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread. Timer is left at its default of firing
        /// repeatedly, so it keeps ticking until a pending search stops it here.
        /// </summary>
        private void SearchTimerPlayer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.pendingSearch)
            {
                this.searchTimer.Stop();

                this.searchTimer.Elapsed -= this.SearchTimerPlayer_Elapsed;
                this.searchTimer = null;

                this.pendingSearch = false;

                // SetItemSource touches the ListView, so it is marshalled onto the UI thread
                // instead of running on the timer thread.
                Device.BeginInvokeOnMainThread(() => this.SetItemSource());
            }
        }

        /// <summary>
        /// Set when ScrollY grows (the list moves toward its end) and cleared when it shrinks; the
        /// button animations run only when this flips.
        /// </summary>
        bool lastDirectionWasUp = false;

        double prevY;

        /// <summary>
        /// prevY is updated on every event, so the thresholds compare each event with the one
        /// before, not with where a gesture began. For example, moving from 100 to 108 changes
        /// nothing and stores 108. A move of more than 10 units toward the end hides the button,
        /// and a move of more than 20 units back shows it, so small jitters leave it alone.
        /// </summary>
        async void listViewPlayers_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - this.prevY) > 10)
            {
                if (!this.lastDirectionWasUp)
                {
                    // The button shows plus.png and slides 55 units right while its caption fades
                    // out over 10 ms.
                    this.addButton.Source = "plus.png";
                    await this.addButton.TranslateTo(55, 0, 250, Easing.Linear);
                    await this.addButtonText.FadeTo(0, 10, Easing.Linear);
                }
                this.lastDirectionWasUp = true;
            }
            else if (e.ScrollY < prevY && Math.Abs(e.ScrollY - this.prevY) > 20)
            {
                if (this.lastDirectionWasUp)
                {
                    // The reverse steps slide the button back, restore addBlank.png and fade the
                    // caption in over 500 ms.
                    await this.addButton.TranslateTo(0, 0, 250, Easing.Linear);
                    this.addButton.Source = "addBlank.png";
                    await this.addButtonText.FadeTo(1, 500, Easing.Linear);
                }
                this.lastDirectionWasUp = false;
            }
            this.prevY = e.ScrollY;
        }

        /// <summary>
        /// Builds an action sheet of three sort fields, marks the active one with an arrow, and
        /// applies the choice.
        /// </summary>
        async void Sort_Clicked(object sender, EventArgs e)
        {
            string strLastPlayDesc = "Last Play";
            string strAlphaDesc = "Alphabetical";
            string strCountDesc = "Play Count";

            // ▼ marks the descending variant and ▲ the ascending one; only the active field gets
            // an arrow.
            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    strLastPlayDesc += " ▼";
                    break;
                case enSort.LastPlay:
                    strLastPlayDesc += " ▲";
                    break;
                case enSort.AlphaDesc:
                    strAlphaDesc += " ▼";
                    break;
                case enSort.Alpha:
                    strAlphaDesc += " ▲";
                    break;
                case enSort.CountDesc:
                    strCountDesc += " ▼";
                    break;
                case enSort.Count:
                    strCountDesc += " ▲";
                    break;
            }

            string action = await DisplayActionSheet("Sort By", "Cancel", null, new[] { strLastPlayDesc, strAlphaDesc, strCountDesc });
            // Cancel or a dismissed sheet leaves Sort and the list unchanged.
            if (action != null && action != "Cancel")
            {
                // StartsWith matches the label whether or not an arrow was appended.
                if (action.StartsWith("Last Play"))
                {
                    // Picking the active field flips its direction. Picking another field starts
                    // Last Play and Play Count descending but Alphabetical ascending. For example,
                    // Alpha becomes AlphaDesc, while LastPlay becomes LastPlayDesc.
                    if (Sort == enSort.LastPlayDesc)
                        Sort = enSort.LastPlay;
                    else
                        Sort = enSort.LastPlayDesc;
                }
                else if (action.StartsWith("Alphabetical"))
                {
                    if (Sort == enSort.Alpha)
                        Sort = enSort.AlphaDesc;
                    else
                        Sort = enSort.Alpha;
                }
                else if (action.StartsWith("Play Count"))
                {
                    if (Sort == enSort.CountDesc)
                        Sort = enSort.Count;
                    else
                        Sort = enSort.CountDesc;
                }

                // The new order is applied with the current search text still in effect.
                this.SetItemSource();
            }
        }

        #endregion
    }
}
