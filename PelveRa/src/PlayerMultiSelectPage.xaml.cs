/*
 * A page for choosing several players for a PlayerFilter, whose SelectedPlayers list it edits in
 * place. Each appearance reloads players and groups from App.Database, marks each player's
 * Selected flag by matching IDs against the filter, and rebuilds both lists through SetItemSource.
 * Tapping a player toggles it in the filter. Tapping a group replaces the selection with that
 * group's members, sets the filter to Exact and closes the page. Search text, the sort menu and a
 * timer all lead back to SetItemSource, which holds the filtering and ordering rules.
 */
using PelveRa.Controls.Ads;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class PlayerMultiSelectPage : ContentPage
    {
        List<Player> players;
        List<ObjectGroup> groups;
        /// <summary>
        /// Bound from XAML; it is not recomputed on its own, so Update raises its change after
        /// reloading players.
        /// </summary>
        public bool NotEmpty => !players.IsNullOrEmpty();

        public bool IsPremium => App.IsPremium;

        PlayerFilter playerFilter;
        /// <summary>
        /// Set only after a refresh that SearchBar_TextChanged runs directly, not after one the
        /// timer runs.
        /// </summary>
        DateTime lastSearch = DateTime.Now;
        /// <summary>
        /// Set by SearchBar_TextChanged; the timer only refreshes when this is true, and clears it
        /// together with the timer.
        /// </summary>
        bool pendingSearch;
        Timer searchTimer;

        public PlayerMultiSelectPage()
        {
            InitializeComponent();
            // The search bar and premium grid bind to the page, while the filter constructor below
            // makes the filter the binding context of the rest of the page.
            searchBar.BindingContext = this;
            grdPremium.BindingContext = this;
        }
        public PlayerMultiSelectPage(PlayerFilter playerFilter) : this()
        {
            // The selection made here is a list of individual players, so the filter is marked as
            // not a group and saved before anything is edited.
            playerFilter.IsGroup = false;
            playerFilter.Save();

            this.playerFilter = playerFilter;
            BindingContext = playerFilter;
            grdPremium.BindingContext = this;
            // The group list is shown only to premium users; for them SetItemSource still fills it
            // in either case.
            listViewGroups.IsVisible = IsPremium;
        }

        protected override void OnAppearing()
        {
            // On a resume the flag is cleared and the refresh is skipped, so selections and search
            // results stay as they were.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();

            try
            {
                Update();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Players come back from the database as new objects, so selection is restored by matching
        /// IDs with the filter's SelectedPlayers rather than by reference.
        /// </summary>
        private void Update()
        {
            players = App.Database.GetPlayers();
            groups = App.Database.GetPlayerGroups();

            foreach (Player player in players)
            {
                if (!playerFilter.SelectedPlayers.IsNullOrEmpty() && playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                    player.Selected = true;
                else
                    player.Selected = false;
            }

            OnPropertyChanged("NotEmpty");
            SetItemSource();
        }
        /// <summary>
        /// Toggles one player: deselecting removes every filter entry with that ID, and selecting
        /// adds the tapped object only when no entry with its ID exists, so the list holds no
        /// duplicate IDs.
        /// </summary>
        private void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                object item = e.Item;

                if (item is Player player)
                {
                    if (player.Selected)
                    {
                        if (!playerFilter.SelectedPlayers.IsNullOrEmpty() && playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                            playerFilter.SelectedPlayers.RemoveAll(p => p.ID == player.ID);

                        player.Selected = false;
                    }
                    else
                    {
                        if (!playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                            playerFilter.SelectedPlayers.Add(player);

                        player.Selected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                if (searchTimer == null)
                {
                    // The timer is created only when none exists, so repeated keystrokes share one
                    // pending refresh.
                    searchTimer = new Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }

                pendingSearch = true;
                return;
            }
            else
            {
                // A direct refresh stops and drops the timer so it cannot refresh again later.
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
            }

            lastSearch = DateTime.Now;

            SetItemSource();
        }
        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                // Timer events fire off the UI thread, so the list update is sent to the main
                // thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    SetItemSource();
                });
            }
        }
        private void SetItemSource()
        {
            // Selected players go first here; because LINQ OrderBy is stable, this order breaks
            // ties in the chosen sort below when there is no search text.
            IEnumerable<Player> sorted = from p in players
                         orderby p.Selected descending
                         select p;

            if (!String.IsNullOrEmpty(searchBar.Text))
            {
                // A one-letter search matches name starts only, while a longer one matches
                // anywhere in the name, both ignoring case; for example "a" finds "Anna" but not
                // "Sam", and "am" finds "Sam".
                if (searchBar.Text.Length == 1)
                    sorted = from p in players where p.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase) select p;
                else
                    sorted = from p in players where p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase) select p;
            }

            // Every enSort value has a case here, so the list always gets an ordered source; the
            // default Sort is LastPlayDesc, the first member.
            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    listView.ItemsSource = from p in sorted orderby p.LastPlayDateTime descending select p;
                    break;
                case enSort.LastPlay:
                    listView.ItemsSource = from p in sorted orderby p.LastPlayDateTime select p;
                    break;
                case enSort.AlphaDesc:
                    listView.ItemsSource = from p in sorted orderby p.Name descending select p;
                    break;
                case enSort.Alpha:
                    listView.ItemsSource = from p in sorted orderby p.Name select p;
                    break;
                case enSort.CountDesc:
                    listView.ItemsSource = from p in sorted orderby p.PlayCount descending select p;
                    break;
                case enSort.Count:
                    listView.ItemsSource = from p in sorted orderby p.PlayCount select p;
                    break;
            }

            if (!String.IsNullOrEmpty(searchBar.Text))
            {
                // A group matches when its name starts with the search text or its ObjectString
                // contains it, both ignoring case.
                listViewGroups.ItemsSource = from g in groups where (!String.IsNullOrEmpty(g.Name) && g.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)) || (!String.IsNullOrEmpty(g.ObjectString) && g.ObjectString.ToLower().Contains(searchBar.Text.ToLower())) select g;
            }
            else
                listViewGroups.ItemsSource = groups;
        }
        enum enSort
        {
            LastPlayDesc,
            LastPlay,
            Alpha,
            AlphaDesc,
            Count,
            CountDesc
        }
        enSort Sort { get; set; }
        /// <summary>
        /// The arrow marks the current sort and its direction. Picking an option again reverses it,
        /// and picking a new one uses its default: newest first for last play, A to Z for names,
        /// and highest first for play count.
        /// </summary>
        private async void Sort_Clicked(object sender, EventArgs e)
        {
            string strLast = "Last Play";
            string strAlpha = "Alphabetical";
            string strCount = "Play Count";
            switch (Sort)
            {
                case enSort.LastPlayDesc: strLast += " ▼"; break;
                case enSort.LastPlay: strLast += " ▲"; break;
                case enSort.AlphaDesc: strAlpha += " ▼"; break;
                case enSort.Alpha: strAlpha += " ▲"; break;
                case enSort.CountDesc: strCount += " ▼"; break;
                case enSort.Count: strCount += " ▲"; break;
            }

            string strAction = await DisplayActionSheet("Sort By", "Cancel", null, strLast, strAlpha, strCount);
            // A null result means the sheet closed without a choice; in that case, as with Cancel,
            // nothing changes.
            if (strAction != null && strAction != "Cancel")
            {
                if (strAction.StartsWith("Last Play"))
                {
                    if (Sort == enSort.LastPlayDesc)
                        Sort = enSort.LastPlay;
                    else
                        Sort = enSort.LastPlayDesc;
                }
                else if (strAction.StartsWith("Alphabetical"))
                {
                    if (Sort == enSort.Alpha)
                        Sort = enSort.AlphaDesc;
                    else
                        Sort = enSort.Alpha;
                }
                else if (strAction.StartsWith("Play Count"))
                {
                    if (Sort == enSort.CountDesc)
                        Sort = enSort.Count;
                    else
                        Sort = enSort.CountDesc;
                }

                SetItemSource();
            }
        }
        /// <summary>
        /// Clears the filter entries and the flags but does not call SetItemSource, so the list
        /// order stays as it is until the next refresh.
        /// </summary>
        private void Clear_Clicked(object sender, EventArgs e)
        {
            foreach (Player player in players)
            {
                if (!playerFilter.SelectedPlayers.IsNullOrEmpty() && playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                    playerFilter.SelectedPlayers.RemoveAll(p => p.ID == player.ID);

                player.Selected = false;
            }
        }
        private void listViewGroups_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Only ObjectGroup items are handled; anything else fails the cast to null and is
                // ignored.
                ObjectGroup grp = e.Item as ObjectGroup;
                if (grp != null)
                {
                    //Select the players in the group and deselect all others
                    foreach (Player player in players)
                    {
                        // LoadData fills grp.Objects, whose IDs decide below which players are
                        // selected.
                        grp.LoadData();
                        if (grp.Objects.Any(p => p.ID == player.ID))
                        {
                            if (!playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                                playerFilter.SelectedPlayers.Add(player);

                            player.Selected = true;
                        }
                        else
                        {
                            if (!playerFilter.SelectedPlayers.IsNullOrEmpty() && playerFilter.SelectedPlayers.Any(p => p.ID == player.ID))
                                playerFilter.SelectedPlayers.RemoveAll(p => p.ID == player.ID);
                            player.Selected = false;
                        }
                    }


                    // Exact is set once the selection equals the group's members among the loaded
                    // players; the page then closes without animation.
                    playerFilter.Type = PlayerFilter.enType.Exact;
                    Navigation.PopAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
        private async void Premium_Clicked(object sender, EventArgs e)
        {
            Plugin.InAppBilling.PurchaseState state = App.PremiumState;
            string ret = "";
            // While a purchase is still pending or in progress, its status is checked again
            // instead of starting a new purchase.
            if (state == Plugin.InAppBilling.PurchaseState.PaymentPending || state == Plugin.InAppBilling.PurchaseState.Pending || state == Plugin.InAppBilling.PurchaseState.Purchasing || state == Plugin.InAppBilling.PurchaseState.Deferred)
                ret = await App.CheckPremiumPurchase();
            else
                ret = await App.MakePurchase("PlayerMultiSelectPage");

            // A non-empty result is an error message and is shown to the user; an empty one means
            // there is nothing to report.
            if (!String.IsNullOrEmpty(ret))
                await DisplayAlert("Purchase Failed", ret, "OK");
        }
    }
}
