/*
 * Shows a searchable, tappable list of filter items on a page, optionally locked behind the
 * premium purchase, and tracks which items are selected. The selection state is encoded as one '1'
 * or '0' per item and held in selection as a baseline. IsChanged compares the current state
 * against that baseline, and Load and Save move the state through Preferences under Name. Search
 * text changes can be deferred by a timer that refreshes the list on the main thread. Update, Load
 * and CreateHash all read items, which only the parameterized constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Plugin.InAppBilling;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TypeFilter : ContentPage
    {
        /// <summary>
        /// Last recorded selection string; it stays null until Update first shows the list, and
        /// IsChanged replaces it.
        /// </summary>
        public string selection;
        public string Name { get; set; }
        private List<FilterItem> items;
        public bool IsPremium { get { return App.IsPremium; } }
        public bool PremiumOnly { get; set; }

        /// <summary>
        /// Set while a deferred search is waiting for the timer; cleared when the list is
        /// refreshed.
        /// </summary>
        private bool pendingSearch;
        private DateTime lastSearch = DateTime.Now;
        private System.Timers.Timer searchTimer;

        public TypeFilter()
        {
            InitializeComponent();
        }

        public TypeFilter(List<FilterItem> items, bool premiumOnly = false, string name = null) : this()
        {
            this.PremiumOnly = premiumOnly;

            if (!premiumOnly)
                grdPremium.IsVisible = false;

            // Binding to the page itself lets the XAML read IsPremium and PremiumOnly.
            this.BindingContext = this;
            this.items = items;
            this.Name = name;
            // Runs after items is assigned because Update reads it.
            Update();
        }

        void Update()
        {
            // The list stays hidden for a locked premium-only filter or an empty item list.
            if ((PremiumOnly && !IsPremium) || items.IsNullOrEmpty())
            {
                listView.IsVisible = false;
                return;
            }

            listView.IsVisible = true;

            // Matches are case-insensitive substrings of DisplayName, ordered with selected items
            // first and then alphabetically.
            if (!string.IsNullOrEmpty(searchBar.Text))
                listView.ItemsSource = items.Where(p => p.DisplayName.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.IsSelected).ThenBy(p => p.DisplayName);
            else
                listView.ItemsSource = items.OrderByDescending(r => r.IsSelected).ThenBy(r => r.DisplayName);

            // Records the current ticks as the baseline for IsChanged the first time the list is
            // shown; later search refreshes keep it. The early return above
            // skips this, so a hidden list keeps the previous baseline.
            if (selection == null)
                selection = CreateHash();
        }

        /// <summary>
        /// Builds one character per item in list order, so items selected, unselected, selected
        /// give "101".
        /// </summary>
        string CreateHash()
        {
            string s = "";
            foreach (var item in items)
            {
                if (item.IsSelected)
                    s += "1";
                else
                    s += "0";
            }

            return s;
        }

        /// <summary>
        /// Replaces the baseline on a difference, so a second call with no further taps returns
        /// false.
        /// </summary>
        public bool IsChanged()
        {
            var s = CreateHash();

            if (!string.Equals(selection, s))
            {
                selection = s;
                return true;
            }
            else
                return false;
        }

        public void Load()
        {
            // An empty stored value leaves the current selections untouched.
            var value = Preferences.Get(Name, "");

            if (!string.IsNullOrEmpty(value))
            {
                int counter = 0;
                foreach (var tag in items)
                {
                    // A stored string whose length differs from the item count clears every item;
                    // for three items "101" selects the first and third.
                    if (value.Length == items.Count && value.Substring(counter, 1) == "1")
                        tag.IsSelected = true;
                    else
                        tag.IsSelected = false;
                    
                    counter++;
                }
            }
        }

        public void Save()
        {
            // Stores the baseline rather than the live state, so IsChanged or the first Update
            // must run first for recent taps to be saved.
            Preferences.Set(Name, selection);
        }

        void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Flipping IsSelected changes the hash without refreshing the list order.
                if (e.Item is FilterItem item)
                    item.IsSelected = !item.IsSelected;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Below the 500 ms threshold, a 550 ms timer is started if none exists and the search
            // is marked pending instead of run.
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
            Update();
        }

        void SearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
                // Elapsed fires off the UI thread, so the list refresh is marshalled to the main
                // thread.
                Device.BeginInvokeOnMainThread(new Action(() =>
                {
                    Update();
                }));
            }
        }

        async void Premium_Clicked(object sender, EventArgs e)
        {
            string message = "";

            // Pending, unknown, purchasing or deferred states re-check the existing purchase
            // instead of starting a new one.
            if (App.PremiumState == PurchaseState.PaymentPending || App.PremiumState == PurchaseState.Unknown || App.PremiumState == PurchaseState.Purchasing || App.PremiumState == PurchaseState.Deferred)
                message = await App.CheckPremiumPurchase();
            else
                message = await App.MakePurchase("TypeFilter");

            if (!string.IsNullOrEmpty(message))
                await DisplayAlert("Purchase Failed", message, "OK");

            // Raises the change so bindings re-read App.IsPremium after the purchase attempt.
            OnPropertyChanged(nameof(IsPremium));
        }
    }
}
