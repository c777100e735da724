/*
 * Lets the user name a player group and pick its members from a searchable, sortable list of every
 * player in the database, then save it. The constructor that takes a group copies the group's
 * current members into selectedPlayers, which then decides membership on this page. Each time the
 * page appears, Update reloads players from the database and sets each player's Selected flag by
 * matching IDs against that list. Taps toggle both the flag and the list. SetItemSource applies
 * the search text and the chosen sort order together, and Save hands selectedPlayers back to the
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerGroupEditPage : ContentPage
    {
        /// <summary>
        /// Each criterion has an ascending and a descending member. LastPlayDesc is first, so it
        /// has value zero, and it is the order a new page starts with because only Sort_Clicked
        /// ever assigns Sort.
        /// </summary>
        private enum enSort
        {
            LastPlayDesc,
            LastPlay,
            Alpha,
            AlphaDesc,
            Count,
            CountDesc,
        }

        private enSort Sort { get; set; }

        /// <summary>
        /// Replaced by every Update, so the Player objects change each time and their Selected
        /// flags must be set again from selectedPlayers.
        /// </summary>
        private List<Player> players;
        /// <summary>
        /// Members chosen for the group, matched to players by ID rather than by reference because
        /// players is reloaded. It stays null when the parameterless constructor is used, which
        /// Update's IsNullOrEmpty check allows for.
        /// </summary>
        private List<Base> selectedPlayers;
        private ObjectGroup group;
        /// <summary>
        /// Tells SearchTimer_Elapsed that the text changed after the timer was created, so it
        /// should refresh the list.
        /// </summary>
        private bool pendingSearch;
        private DateTime lastSearch = DateTime.Now;
        private System.Timers.Timer searchTimer;
        /// <summary>
        /// Set true once a growing ScrollY has slid the add button aside, and false once a
        /// shrinking ScrollY has brought it back. Each animation therefore runs only when the
        /// direction changes, not on every scroll event.
        /// </summary>
        private bool lastDirectionWasUp;
        private double prevY;

        /// <summary>
        /// The search bar's binding context is this page, so bindings on it can read this property;
        /// Update raises its change notification after reloading players.
        /// </summary>
        public bool NotEmpty => !players.IsNullOrEmpty();

        public PlayerGroupEditPage()
        {
            this.InitializeComponent();

            this.searchBar.BindingContext = this;
        }

        public PlayerGroupEditPage(ObjectGroup group) : this()
        {
            this.group = group;
            this.entryName.BindingContext = group;
            // Loads the group's stored data before its Objects are copied below. Taps then edit
            // only this page's own list, and group.Objects keeps what was loaded.
            group.LoadData();

            selectedPlayers = new List<Base>();

            if (!group.Objects.IsNullOrEmpty())
            {
                selectedPlayers.AddRange(group.Objects);
            }
        }

        protected override void OnAppearing()
        {
            // A resume from the background sets App.IsResuming. The flag is cleared and the method
            // returns without calling base.OnAppearing or reloading, so the list, the search text
            // and the selections stay as they were.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            try
            {
                // Runs on every appearance, so the list shows whatever the database holds at that
                // moment, including after returning from the page pushed by OnItemAdded.
                Update();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Rebuilds the list's items from players. When the search bar has text, it keeps only
        /// names that start with that text, ignoring case, then orders them by the key of the
        /// current Sort. For example, the text "jo" keeps Joan and john but drops Bob and Mojo.
        /// </summary>
        private void SetItemSource()
        {
            switch (Sort)
            {
                case enSort.LastPlay:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderBy(p => p.LastPlayDateTime);
                        }

                        break;
                    }
                case enSort.LastPlayDesc:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.LastPlayDateTime);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderByDescending(p => p.LastPlayDateTime);
                        }
                        break;
                    }
                case enSort.AlphaDesc:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderByDescending(p => p.Name);
                        }

                        break;
                    }
                case enSort.Alpha:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderBy(p => p.Name);
                        }

                        break;
                    }
                case enSort.CountDesc:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderByDescending(p => p.PlayCount);
                        }

                        break;
                    }
                case enSort.Count:
                    {
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = players.Where(p => p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
                        }
                        else
                        {
                            listView.ItemsSource = players.OrderBy(p => p.PlayCount);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Each freshly loaded player is marked Selected only when its ID is in selectedPlayers and
        /// is cleared otherwise, so the flag reflects that list whatever value the loaded object
        /// carried.
        /// </summary>
        private void Update()
        {
            players = App.Database.GetPlayers();

            foreach (Player player in players)
            {
                if (!selectedPlayers.IsNullOrEmpty() && selectedPlayers.Any(p => p.ID == player.ID))
                {
                    player.Selected = true;
                }
                else
                {
                    player.Selected = false;
                }
            }

            OnPropertyChanged(nameof(NotEmpty));
            SetItemSource();
        }

        private async void OnItemAdded(object sender, EventArgs e)
        {
            try
            {
                // Opens an editor for a blank player. The list is not touched here because
                // OnAppearing reloads it when this page shows again.
                await Navigation.PushAsync(new PlayerEditPage(new Player()), animated: false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            try
            {
                // Both checks show an alert and return early, leaving the page open, so a save
                // needs a non-empty name and at least two members.
                if (string.IsNullOrEmpty(group.Name))
                {
                    await DisplayAlert("No Name", "Please enter a group name.", "OK");
                    return;
                }

                if (selectedPlayers.Count < 2)
                {
                    await DisplayAlert("Not Enough Players", "At least two players are required for a group.", "OK");
                    return;
                }

                group.Save(selectedPlayers);

                // Reached only if the save call returned without throwing.
                Achievement.Check<PlayerGroupAchievment>(Achievement.enType.Count);

                // Pops without animation. An exception from saving or checking is logged instead
                // and keeps the page open.
                await Navigation.PopAsync(false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Toggles the tapped player's membership. Deselecting removes every entry with its ID, and
        /// selecting adds the player only when its ID is absent, so the list never holds
        /// duplicates. Tapped items that are not a Player are ignored.
        /// </summary>
        private void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                object player = e.Item;

                if (player is Player)
                {
                    Player p = player as Player;

                    if (p.Selected)
                    {
                        if (!selectedPlayers.IsNullOrEmpty() && selectedPlayers.Any(pl => pl.ID == p.ID))
                        {
                            selectedPlayers.RemoveAll(pl => pl.ID == p.ID);
                        }
                        p.Selected = false;
                    }
                    else
                    {
                        if (!selectedPlayers.Any(pl => pl.ID == p.ID))
                        {
                            selectedPlayers.Add(p);
                        }
                        p.Selected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Returning true consumes the back button, so the page is not popped; the root page's
        /// IsPresented is set instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            App.RootPage.IsPresented = true;
            return true;
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                // The first change creates a 550 ms timer, and later changes before it fires only
                // keep pendingSearch set. Typing a, b and c within that time gives one refresh,
                // and because SetItemSource reads the bar's text when it runs, that refresh
                // filters on abc.
                if (searchTimer == null)
                {
                    searchTimer = new System.Timers.Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }
                pendingSearch = true;
            }
            else
            {
                // Tears the timer down and filters straight away, stamping lastSearch with the
                // time of this refresh.
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
                lastSearch = DateTime.Now;
                SetItemSource();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed off the UI thread, so the refresh is sent to the main
        /// thread before the list is touched. The timer is first stopped, unsubscribed and dropped,
        /// so the next text change starts a fresh 550 ms wait.
        /// </summary>
        private void SearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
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

        /// <summary>
        /// Slides the add button 55 units right and fades its label out when ScrollY grows by more
        /// than 10 since the previous event, and slides it back with the label fading in when
        /// ScrollY shrinks by more than 20. prevY is updated on every event, so these thresholds
        /// apply per event: a slow scroll that moves 5 units each time triggers neither branch.
        /// </summary>
        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                if (!lastDirectionWasUp)
                {
                    // The image is swapped before the slide out, while the return swaps it back
                    // only after the button has slid home.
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

        /// <summary>
        /// Offers one action-sheet entry per criterion and marks the active one with ▼ for
        /// descending or ▲ for ascending.
        /// </summary>
        private async void Sort_Clicked(object sender, EventArgs e)
        {
            string an = "Last Play";
            string bn = "Alphabetical";
            string cn = "Play Count";

            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    an += " ▼";
                    break;
                case enSort.LastPlay:
                    an += " ▲";
                    break;
                case enSort.AlphaDesc:
                    bn += " ▼";
                    break;
                case enSort.Alpha:
                    bn += " ▲";
                    break;
                case enSort.CountDesc:
                    cn += " ▼";
                    break;
                case enSort.Count:
                    cn += " ▲";
                    break;
            }

            string action = await DisplayActionSheet("Sort By", "Cancel", null, an, bn, cn);

            // DisplayActionSheet can return null or the cancel text, and both leave Sort
            // unchanged. The checks below use StartsWith, so the arrow suffix does not matter.
            if (action != null && action != "Cancel")
            {
                // Picking the active criterion again flips its direction. Picking a different one
                // starts Last Play and Play Count descending but Alphabetical ascending. For
                // example, from Alpha, choosing Last Play gives LastPlayDesc, and choosing it
                // again gives LastPlay.
                if (action.StartsWith("Last Play"))
                {
                    if (Sort == enSort.LastPlayDesc)
                    {
                        Sort = enSort.LastPlay;
                    }
                    else
                    {
                        Sort = enSort.LastPlayDesc;
                    }
                }
                else if (action.StartsWith("Alphabetical"))
                {
                    if (Sort == enSort.Alpha)
                    {
                        Sort = enSort.AlphaDesc;
                    }
                    else
                    {
                        Sort = enSort.Alpha;
                    }
                }
                else if (action.StartsWith("Play Count"))
                {
                    if (Sort == enSort.CountDesc)
                    {
                        Sort = enSort.Count;
                    }
                    else
                    {
                        Sort = enSort.CountDesc;
                    }
                }

                // Reapplies the order together with the current search text, so filtering survives
                // a sort change.
                SetItemSource();
            }

        }
    }
}
