/*
 * Shows the saved play lists read from App.Database and lets the user filter them with the search
 * bar, pick one or delete one. Each appearance, except one caused by a resume, reloads groups
 * through Update. Update raises NotEmpty and rebuilds the list's ItemsSource from groups and the
 * current search text. Typing in the search bar can be deferred through a System.Timers.Timer,
 * whose Elapsed handler posts the refresh back to the main thread. Tapping a play list stores it
 * and its Game objects in SelectedGroup and SelectedGames, then pops this page.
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
    public partial class SavedPlayListPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Play lists from the last Update; null until the page first appears, and the search
        /// filter works over this list.
        /// </summary>
        List<ObjectGroup> groups;

        /// <summary>
        /// Set by a keystroke whose search was deferred and cleared by whichever handler carries
        /// that search out.
        /// </summary>
        private bool pendingSearch;
        /// <summary>
        /// Non-null only while a deferred search is waiting to run.
        /// </summary>
        private Timer searchTimer;
        private DateTime lastSearch = DateTime.Now;

        #endregion Fields
        
        #region Properties
        
        public bool NotEmpty
        {
            get
            {
                return !TaskExtensions.IsNullOrEmpty(groups);
            }
        }
        
        public List<Game> SelectedGames
        {
            get;
            set;
        }
        
        public ObjectGroup SelectedGroup
        {
            get;
            set;
        }
        
        #endregion Properties

        #region Constructors

        public SavedPlayListPage()
        {
            InitializeComponent();
        }
        #endregion Constructors
        #region Methods

        protected override void OnAppearing()
        {
            // A resume clears the flag and returns before base.OnAppearing, so the list shown
            // before suspension is kept instead of being reloaded.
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

        private void Update()
        {
            // groups must be assigned before NotEmpty is raised and ItemsSource is set, because
            // both read it.
            groups = App.Database.GetPlayLists();
            OnPropertyChanged(nameof(NotEmpty));
            SetGroupsItemSource();
        }

        async void listViewGroups_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                if (e.Item is ObjectGroup group)
                {
                    SelectedGroup = group;

                    // LoadData runs before Objects is read; entries that are not Game are skipped,
                    // and each tap replaces SelectedGames with a new list.
                    group.LoadData();

                    SelectedGames = new List<Game>();

                    foreach (Base game in group.Objects)
                    {
                        if (game is Game gameObj)
                            SelectedGames.Add(gameObj);
                    }

                    // The page is popped without animation; SelectedGroup and SelectedGames stay
                    // set on this instance afterwards.
                    await Navigation.PopAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        void SetGroupsItemSource()
        {
            if (!string.IsNullOrEmpty(searchBarGroups.Text))
            {
                // A group matches when its name starts with the text, ignoring case, or its
                // ObjectString contains the text after both are lowercased; for example, "ro"
                // matches a name "Rock" or an ObjectString "Metro".
                listViewGroups.ItemsSource = groups.Where(g => (!string.IsNullOrEmpty(g.Name) && g.Name.StartsWith(searchBarGroups.Text, StringComparison.OrdinalIgnoreCase)) ||
                                                                (!string.IsNullOrEmpty(g.ObjectString) && g.ObjectString.ToLower().Contains(searchBarGroups.Text.ToLower())));
            }
            else
                listViewGroups.ItemsSource = groups;
        }

        void SearchBarGroups_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Do not perform search until user has stopped typing
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                // Only one timer exists at a time; later keystrokes in this branch just set
                // pendingSearch again.
                if (searchTimer == null)
                {
                    searchTimer = new Timer(550);
                    searchTimer.Elapsed += SearchTimerGroups_Elapsed;
                    searchTimer.Start();
                }

                pendingSearch = true;

                return;
            }
            else
            {
                // Drops any waiting deferred search and records this moment before filtering
                // immediately.
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimerGroups_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                lastSearch = DateTime.Now;
            }

            SetGroupsItemSource();
        }

        private void SearchTimerGroups_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so the timer is torn down here and the
            // list refresh is posted to the main thread, which owns the ListView.
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimerGroups_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    SetGroupsItemSource();
                });
            }
        }

        private async void Delete(object sender, EventArgs e)
        {
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem)
                {
                    object bindingContext = menuItem.CommandParameter;

                    if (bindingContext is ObjectGroup group)
                    {
                        try
                        {
                            if (await DisplayAlert("Delete Play List", "Are you sure you want to delete this play list?", "Yes", "No"))
                            {
                                // Every ObjectGroup row of type PlayList sharing this GroupID is
                                // fetched and deleted one at a time, then Update reloads the list.
                                var groupItems = App.Database.GetObjectGroups(group.GroupID, ObjectGroup.enGroupType.PlayList);

                                foreach (ObjectGroup groupItem in groupItems)
                                {
                                    await App.Database.DeleteItemAsync(groupItem);
                                }

                                Update();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError(ex, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        #endregion Methods
    }
}
