/*
 * Shows the locations stored in the app database as a list that can be filtered by name and
 * sorted, and lets the user add new ones. The constructor chosen sets the page's mode: with a
 * Play, a tapped or newly added location is assigned to that play and the page closes; with a
 * ShareMap, the tapped location becomes the map's import target; otherwise tapping opens a summary
 * page. Update reloads the locations field from the database, and SetItemSource rebuilds the list
 * from that field using the current Sort and search text, so reloads, sort changes and searches
 * all end there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class LocationListPage : ContentPage
    {
        /// <summary>
        /// Set only by the Play constructor; when non-null, picking or adding a location writes it
        /// into this play and closes the page.
        /// </summary>
        Play play;
        /// <summary>
        /// Full list loaded by Update; filtering and sorting build ordered views over it without
        /// changing the list itself.
        /// </summary>
        List<Location> locations;
        /// <summary>
        /// Set only by the ShareMap constructor; on tap it is used only when play is null.
        /// </summary>
        ShareMap map;
        DateTime lastSearch = DateTime.Now;

        /// <summary>
        /// False while locations is null or empty; its change notification is raised in Update
        /// after each reload.
        /// </summary>
        public bool NotEmpty { get { return !locations.IsNullOrEmpty(); } }

        public LocationListPage()
        {
            InitializeComponent();
            // Only this constructor makes the page its own binding context.
            BindingContext = this;
        }

        public LocationListPage(Play play)
        {
            InitializeComponent();

            this.play = play;
        }

        public LocationListPage(ShareMap map)
        {
            InitializeComponent();

            this.map = map;
        }

        protected override void OnAppearing()
        {
            // When the flag is set, this appearance is skipped without a reload, and the flag is
            // cleared so the next appearance reloads normally.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();
            Update();
        }

        void listView_Refreshing(object sender, EventArgs e)
        {
            Update();
            ((ListView)sender).IsRefreshing = false;
        }

        void SetItemSource()
        {
            // With no locations, the current ItemsSource is left as it is.
            if (locations.IsNullOrEmpty())
                return;

            // When search text is present, each case first keeps names containing it, ignoring
            // case, then orders by the sort key; for example, "park" keeps "Central Park" and
            // "PARKING".
            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.LastPlayDateTime);
                    else
                        listView.ItemsSource = locations.OrderByDescending(p => p.LastPlayDateTime);
                    break;
                case enSort.LastPlay:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.LastPlayDateTime);
                    else
                        listView.ItemsSource = locations.OrderBy(p => p.LastPlayDateTime);
                    break;
                case enSort.AlphaDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Name);
                    else
                        listView.ItemsSource = locations.OrderByDescending(p => p.Name);
                    break;
                case enSort.Alpha:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name);
                    else
                        listView.ItemsSource = locations.OrderBy(p => p.Name);
                    break;
                case enSort.CountDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.PlayCount);
                    else
                        listView.ItemsSource = locations.OrderByDescending(p => p.PlayCount);
                    break;
                case enSort.Count:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                        listView.ItemsSource = locations.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PlayCount);
                    else
                        listView.ItemsSource = locations.OrderBy(p => p.PlayCount);
                    break;
            }
        }

        void Update()
        {
            // The query runs on the calling thread, while the notification and the list rebuild
            // are posted to the main thread because they touch bound UI.
            locations = App.Database.GetLocations();
            Device.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged("NotEmpty");
                SetItemSource();
            });
        }

        async void OnItemAdded(object sender, EventArgs e)
        {
            // The prompt returns null on Cancel, which skips everything; OK with no text returns
            // an empty string.
            string name = await DisplayPromptAsync("New Location", "", "OK", "Cancel", "Location Name");
            if (name != null)
            {
                if (string.IsNullOrEmpty(name))
                {
                    await DisplayAlert("No Name", "Please enter a location name.", "OK");
                    return;
                }

                // The duplicate check ignores case and surrounding spaces: with "Home" stored,
                // entering " home " counts 1 and is rejected.
                if (DatabaseBase.Database.ExecuteScalar<int>("Select Count(Name) From Location Where lower(Name) == ?", name.Trim().ToLower()) > 0)
                {
                    await DisplayAlert("Location Exists", "A location with this name already exists.", "OK");
                    return;
                }

                Location location = new Location();
                location.Name = name.Trim();
                // LocationID below is read from the location only after this save has completed.
                await location.Save();
                Achievement.Check<LocationAchievment>(Achievement.enType.Count);

                // In Play mode the new location is assigned and the page closes; otherwise the
                // list is reloaded so it includes the new entry.
                if (play != null)
                {
                    play.Location = location;
                    play.LocationID = location.ID;
                    await Navigation.PopAsync(false);
                }
                else
                {
                    Update();
                }
            }
        }

        async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                Location location = e.Item as Location;
                // Items that are not a Location are ignored; play takes precedence over map, and
                // the summary page opens only when neither is set.
                if (location != null)
                {
                    if (play != null)
                    {
                        play.Location = location;
                        await Navigation.PopAsync(false);
                    }
                    else if (map != null)
                    {
                        map.ImportTo = location;
                        map.MappingChanged = true;
                        await Navigation.PopAsync(false);
                    }
                    else
                    {
                        await Navigation.PushAsync(new SummaryPage(location), false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here instead of escaping the async void handler.
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Offset from the previous Scrolled event, updated on every event, not only when a
        /// threshold is crossed.
        /// </summary>
        double prevY;
        bool pendingSearch;
        /// <summary>
        /// Becomes true once the add button has been slid aside, and false once it is restored.
        /// </summary>
        bool lastDirectionWasUp;
        /// <summary>
        /// Non-null only while a delayed search is waiting to run.
        /// </summary>
        Timer searchTimer;

        /// <summary>
        /// Moving down by more than 10 units hides the add button by sliding it 55 units right and
        /// fading its label; moving up by more than 20 restores it. Because prevY updates on every
        /// event, each threshold applies per event: going from 100 to 115 hides the button, while
        /// going from 115 to 105 does nothing.
        /// </summary>
        async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
                // This guard makes the animation run once per change of direction, not on every
                // scroll event.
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

        /// <summary>
        /// LastPlayDesc is the default value, so the list starts with the most recent play first.
        /// </summary>
        enum enSort { LastPlayDesc, LastPlay, Alpha, AlphaDesc, Count, CountDesc }

        async void Sort_Clicked(object sender, EventArgs e)
        {
            string playDateSort = "Last Play";
            string alphaSort = "Alphabetical";
            string countSort = "Play Count";

            // The option matching the current sort is marked with ▼ when descending and ▲ when
            // ascending.
            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    playDateSort += " ▼";
                    break;
                case enSort.LastPlay:
                    playDateSort += " ▲";
                    break;
                case enSort.AlphaDesc:
                    alphaSort += " ▼";
                    break;
                case enSort.Alpha:
                    alphaSort += " ▲";
                    break;
                case enSort.CountDesc:
                    countSort += " ▼";
                    break;
                case enSort.Count:
                    countSort += " ▲";
                    break;
            }

            string action = await DisplayActionSheet("Sort By", "Cancel", null, playDateSort, alphaSort, countSort);
            if (action != null && action != "Cancel")
            {
                // StartsWith is used because the chosen label may carry the arrow suffix. Picking
                // the active category flips its direction; picking another starts descending for
                // Last Play and Play Count, and ascending for Alphabetical.
                if (action.StartsWith("Last Play"))
                {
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

                SetItemSource();
            }
        }

        enSort Sort { get; set; }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                // At most one timer exists at a time; later changes only set pendingSearch, so the
                // filter runs 550 ms after the first change of a burst, using whatever text is
                // present then.
                if (searchTimer is null)
                {
                    searchTimer = new Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }

                pendingSearch = true;
                return;
            }

            // This path stops any waiting timer before filtering at once, so that timer does not
            // filter again later.
            if (!(searchTimer is null))
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
            }

            pendingSearch = false; //Just in case, cancel any pending search
            lastSearch = DateTime.Now;

            SetItemSource();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the rebuild, which reads
        /// searchBar and sets listView, is posted to the main thread. Discarding the timer lets the
        /// next text change create a new one.
        /// </summary>
        void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // If nothing is pending, the timer keeps running and ticks again after another 550 ms.
            if (pendingSearch)
            {
                if (!(searchTimer is null))
                {
                    searchTimer.Stop();
                    searchTimer.Elapsed -= SearchTimer_Elapsed;
                    searchTimer = null;
                }

                pendingSearch = false;
                Device.BeginInvokeOnMainThread(() => { SetItemSource(); });
            }
        }
    }
}
