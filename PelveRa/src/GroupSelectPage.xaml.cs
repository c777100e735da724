/*
 * Shows the stored player groups and, when one is tapped, makes the player selection of the page
 * passed to the constructor match that group's members, then navigates back. Groups are reloaded
 * from the database each time the page appears. Premium users can filter the list by search text,
 * and the filter is delayed by a timer while typing. Scrolling slides the add button aside or
 * back, and the premium button either rechecks an open purchase or starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupSelectPage : ContentPage
    {
        private DateTime lastSearch = DateTime.Now;
        List<ObjectGroup> groups;
        PlayerSelectPage playerSelectPage;
        bool pendingSearch;
        /// <summary>
        /// Exists only while a delayed search is waiting and is set back to null when it fires.
        /// </summary>
        System.Timers.Timer searchTimer;
        bool lastDirectionWasUp;
        double prevY;

        public bool NotEmpty { get { return !groups.IsNullOrEmpty(); } }
        public bool IsPremium { get { return App.IsPremium; } }

        public GroupSelectPage(PlayerSelectPage psp)
        {
            InitializeComponent();

            // Binding to the page itself lets the XAML read NotEmpty and IsPremium.
            BindingContext = this;

            playerSelectPage = psp;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloading here picks up groups created on the edit page after it is popped.
            groups = App.Database.GetPlayerGroups();

            OnPropertyChanged(nameof(NotEmpty));
            
            SetItemSource();
        }

        async void OnItemAdded(object sender, EventArgs e)
        {
            PlayerGroupEditPage page = new PlayerGroupEditPage(new ObjectGroup(ObjectGroup.enGroupType.Player));
            await Navigation.PushAsync(page, false);
        }

        private async void listViewGroups_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                ObjectGroup group = e.Item as ObjectGroup;
#pragma warning disable CS0618 // Type or member is obsolete
                if (group != null)
                {
                    group.LoadData();

                    // Every player is set either on or off, so any earlier selection is replaced
                    // by exactly the group's members, matched by ID.
                    foreach (SelectablePlayer sp in playerSelectPage.selectionList)
                    {
                        if (group.Objects.Any(p => p.ID == sp.Player.ID))
                            playerSelectPage.ToggleSelect(sp, true);
                        else
                            playerSelectPage.ToggleSelect(sp, false);
                    }

                    await Navigation.PopAsync(false);
                }
#pragma warning restore CS0618 // Type or member is obsolete
            }
            catch (Exception ex)
            {
                // Catching here keeps an error in this async void handler from escaping the event.
                Log.WriteError(ex, true);
            }
        }

        void SetItemSource()
        {
            // For non-premium users ItemsSource is not set here at all.
            if (IsPremium)
            {
                if (!string.IsNullOrEmpty(searchBar.Text))
                {
                    // A group matches if its name starts with the text, ignoring case, or its
                    // ObjectString contains it; with text "ab", a name "Abc" matches. The query is
                    // deferred, so searchBar.Text is read when the list enumerates it.
                    listViewGroups.ItemsSource = groups.Where(g => (!string.IsNullOrEmpty(g.Name) && g.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(g.ObjectString) && g.ObjectString.ToLower().Contains(searchBar.Text.ToLower())));
                }
                else
                {
                    listViewGroups.ItemsSource = groups;
                }
            }
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                if (searchTimer == null)
                {
                    // Keystrokes made while a timer exists only set the flag, so the filter runs
                    // about 550 ms after the first keystroke and uses whatever text is there by
                    // then.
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

        private void SearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                // Elapsed fires off the UI thread, so the list is updated on the main thread.
                Device.BeginInvokeOnMainThread(() => { SetItemSource(); });
            }
        }

        private async void listViewGroups_Scrolled(object sender, ScrolledEventArgs e)
        {
            // The distance is measured from the previous event only: from prevY 100, ScrollY 115
            // counts as down, but ScrollY 85 is not enough for up, which needs more than 20.
            if ((e.ScrollY > prevY) && (Math.Abs(e.ScrollY - prevY) > 10))
            {
                //Scrolling Down
                if (!lastDirectionWasUp)
                {
                    addButton.Source = "plus.png";
                    await addButton.TranslateTo(55, 0, 250, Easing.Linear);
                    await addButtonText.FadeTo(0, 10, Easing.Linear);
                }

                // The flag is true after a downward scroll, so each animation runs only once per
                // change of direction.
                lastDirectionWasUp = true;
            }
            else if ((e.ScrollY < prevY) && (Math.Abs(e.ScrollY - prevY) > 20)) 
            {
                //Scrolling Up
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

        private async void Premium_Clicked(object sender, EventArgs e)
        {
            string result = "";

            // These states mean a purchase may still be open, so its status is checked rather than
            // starting another purchase.
            if ((App.PremiumState == PurchaseState.PaymentPending) || (App.PremiumState == PurchaseState.Unknown) || (App.PremiumState == PurchaseState.Purchasing) || (App.PremiumState == PurchaseState.Deferred))
            {
                result = await App.CheckPremiumPurchase();
            }
            else
            {
                result = await App.MakePurchase("GroupSelect");
            }

            if (!string.IsNullOrEmpty(result))
            {
                await DisplayAlert("Purchase Failed", result, "OK");
            }

            // Purchase state may have changed even when the result is empty, so the bindings are
            // refreshed either way.
            OnPropertyChanged(nameof(IsPremium));
        }
    }
}
