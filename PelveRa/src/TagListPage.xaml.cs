/*
 * Shows a selectable list of tags in one of three modes: marking the tags of a play, marking the
 * tags of a game, or building a show/hide filter over game tags for a premium user. Update reloads
 * tags from App.Database, copies the current marks onto them from play.Tags, game.GameTags or
 * filteredTags by name, and binds them sorted marked-first to listView. Taps edit those
 * collections in place, so whoever passed them in sees the changes. A filter is encoded as a
 * comma-separated string of signed tag IDs that IsChanged compares against a baseline and that
 * Save and Load keep in Xamarin.Essentials preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PelveRa
{
    public partial class TagListPage : ContentPage
    {
        /// <summary>
        /// Set in play and game modes and null in the filtered-list mode, which sends taps in
        /// ListView_ItemTapped to the filter branch instead of the game branch.
        /// </summary>
        private Game? game;
        private Play? play;
        /// <summary>
        /// Filter list owned by the caller; taps and Load add, remove and change its entries
        /// directly. Entries are matched to database tags by name in Update and by ID in Load.
        /// </summary>
        private List<Tag>? filteredTags;
        /// <summary>
        /// Chooses which database tags Update loads and which branch of tap and delete handling
        /// runs; the filtered-list mode uses Game.
        /// </summary>
        private Tag.enTagType tagType;
        /// <summary>
        /// True only after the filtered-list constructor; it switches taps to the three-state
        /// None/Show/Hide cycle instead of a plain Selected toggle.
        /// </summary>
        private bool canHide;
        /// <summary>
        /// Tags most recently loaded by Update or Load; Save checks it for duplicate names.
        /// </summary>
        private List<Tag> ? list = new List<Tag>();
        /// <summary>
        /// Baseline filter hash last recorded by Update or IsChanged, and the value Save writes to
        /// preferences.
        /// </summary>
        private string ? selection = "";
        private DateTime lastSearch = DateTime.Now;
        /// <summary>
        /// Set when a keystroke arrives while the debounce timer exists; the timer only refreshes
        /// the list when this is true.
        /// </summary>
        private bool pendingSearch;
        /// <summary>
        /// Created on demand for a burst of typing and discarded after its deferred refresh.
        /// </summary>
        private Timer searchTimer;
        public enum enAnyAll { Any, All }
        private enAnyAll anyAll;
        /// <summary>
        /// Any or All combination of the filter tags; All is recorded as a leading '@' in the hash.
        /// The setter raises a change only when the value really changes, so bound filter buttons
        /// update once.
        /// </summary>
        public enAnyAll AnyAll
        {
            get { return anyAll; }
            set
            {
                if (anyAll != value)
                {
                    anyAll = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Read from App on every get; Premium_Clicked raises its change notification so bindings
        /// re-read it after a purchase attempt.
        /// </summary>
        public bool IsPremium
        {
            get { return App.IsPremium; }
        }
        public TagListPage()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Filtered List
        /// </summary>
        public TagListPage(List<Tag> filteredTags)
        {
            // Filter mode: tags get a None/Show/Hide state through canHide, the filter buttons
            // bind to this page only for premium users, and the New button and toolbar items are
            // removed so no tag can be created and ToolbarItem_Clicked cannot be reached.
            InitializeComponent();
            this.filteredTags = filteredTags;
            tagType = Tag.enTagType.Game;
            if (IsPremium)
            {
                pnlFilterButtons.IsVisible = true;
                pnlFilterButtons.BindingContext = this;
            }
            grdPremium.BindingContext = this;
            btnNew.IsVisible = false;
            canHide = true;
            ToolbarItems.Clear();
        }
        /// <summary>
        /// Tags for a play
        /// </summary>
        public TagListPage(Play play)
        {
            // Play mode: game comes from the play and is needed by Update for the group tag lookup
            // and by OnItemAdded for GameID; toolbar items are cleared.
            InitializeComponent();
            game = play.Game;
            this.play = play;
            tagType = Tag.enTagType.Play;
            ToolbarItems.Clear();
        }
        /// <summary>
        /// Tags for a game
        /// </summary>
        public TagListPage(Game game)
        {
            // Game mode keeps the toolbar, whose handler pushes BGGTags for this game.
            InitializeComponent();
            this.game = game;
            tagType = Tag.enTagType.Game;
        }
        protected override void OnAppearing()
        {
            // On resume the flag is consumed and the list is not reloaded, so marks and search
            // results on screen stay as they were; base.OnAppearing is only called on the reload
            // path.
            if (App.IsResuming)
            {
                App.IsResuming = false;
            }
            else
            {
                base.OnAppearing();
                Update();
            }
        }
        /// <summary>
        /// Create a string to represent the current tag list
        /// </summary>
        private string CreateHash()
        {
            // Builds a comma-joined list of signed IDs: Show adds the ID, Hide adds its negative,
            // and any other state adds nothing but still gets a separator. For example, All with
            // tag 5 shown, tag 3 unset and tag 7 hidden gives "@,5,,-7", and Any with the same
            // tags gives "5,,-7"; Load skips the empty pieces. A null or empty filter gives an
            // empty string.
            string result = "";
            if (filteredTags.IsNullOrEmpty())
            {
                return result;
            }
            if (AnyAll == enAnyAll.All)
            {
                result += "@";
            }
            foreach (Tag tag in filteredTags)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    result += ",";
                }
                if (tag.Selection == Tag.enSelection.Show)
                {
                    result += tag.ID.ToString();
                }
                else if (tag.Selection == Tag.enSelection.Hide)
                {
                    result += (0-tag.ID).ToString();
                }
            }
            return result;
        }
        /// <summary>
        /// Returns true when the filter hash differs from the recorded baseline and adopts the new
        /// hash as the baseline, so a second call with no edits in between returns false.
        /// </summary>
        public bool IsChanged()
        {
            string hash = CreateHash();
            if (!string.Equals(selection, hash))
            {
                selection = hash;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Restores a filter saved under the preference key name: a leading '@' selects All, then
        /// each piece that parses as a nonzero integer whose absolute value matches a game tag ID
        /// adds that tag with Show if positive or Hide if negative. Empty, zero or non-numeric
        /// pieces and IDs of tags no longer in the database are skipped, and nothing changes when
        /// no value is stored.
        /// </summary>
        public void Load(string name)
        {
            string t = Xamarin.Essentials.Preferences.Get(name, "");
            if (!string.IsNullOrEmpty(t))
            {
                list = App.Database.GetTags(Tag.enTagType.Game);
                if (t.StartsWith("@"))
                {
                    t = t.Remove(0, 1);
                    AnyAll = enAnyAll.All;
                }
                string[] ids = t.Split(',');
                filteredTags.Clear();
                foreach (string id in ids)
                {
                    if (int.TryParse(id, out int tagID))
                    {
                        if (tagID > 0 && list.Any(t => t.ID == tagID))
                        {
                            Tag tag = list.First(t => t.ID == tagID);
                            tag.Selection = Tag.enSelection.Show;
                            filteredTags.Add(tag);
                        }
                        else if (tagID < 0 && list.Any(t => t.ID == -tagID))
                        {
                            Tag tag = list.First(t => t.ID == -tagID);
                            tag.Selection = Tag.enSelection.Hide;
                            filteredTags.Add(tag);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes the recorded baseline rather than a fresh hash, so calling IsChanged first makes
        /// the current marks the ones stored.
        /// </summary>
        public void Save(string name)
        {
            Xamarin.Essentials.Preferences.Set(name, selection);
        }
        /// <summary>
        /// Rebuilds list and binds it to listView, hiding the list when there are no tags or when a
        /// filter page is opened without premium. keepBaseline is true for search refreshes, so
        /// typing does not reset what IsChanged compares against.
        /// </summary>
        private void Update(bool keepBaseline = false)
        {
            if (filteredTags != null)
            {
                if (!IsPremium)
                {
                    listView.IsVisible = false;
                    return;
                }
            }
            if (tagType == Tag.enTagType.Play)
            {
                // Play mode shows the tags of the game's group; each is marked Selected when the
                // play already holds a tag with the same name.
                List<Tag> playTags = App.Database.GetTagsForGameGroup(game.ID);
                if (playTags.IsNullOrEmpty())
                {
                    listView.IsVisible = false;
                    return;
                }
                else
                {
                    list = new List<Tag>();
                    foreach (Tag tag in playTags)
                    {
                        if (!play.Tags.IsNullOrEmpty() && play.Tags.Any(t => t.Name.Equals(tag.Name)))
                        {
                            tag.Selected = true;
                        }
                        list.Add(tag);
                    }
                }
            }
            else if (tagType == Tag.enTagType.Game)
            {
                // Tag objects come fresh from the database on each call, so their marks are
                // reapplied from the owning collections by name.
                list = App.Database.GetTags(Tag.enTagType.Game);
                if (list.IsNullOrEmpty())
                {
                    listView.IsVisible = false;
                    return;
                }
                else
                {
                    foreach (Tag tag in list)
                    {
                        // In filter mode the stored Show or Hide state is copied across; otherwise
                        // a tag is Selected when the game holds a tag with that name, or failing
                        // that when the filter list does.
                        if (canHide)
                        {
                            // Is this a tag that needs to be shown or hidden?
                            if (!filteredTags.IsNullOrEmpty() && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                            {
                                tag.Selection = filteredTags.First(t => t.Name.Equals(tag.Name)).Selection;
                            }
                        }
                        else if (game != null && !game.GameTags.IsNullOrEmpty() && game.GameTags.Any(t => t.Name.Equals(tag.Name)))
                        {
                            tag.Selected = true;
                        }
                        else if (filteredTags != null && !filteredTags.IsNullOrEmpty() && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                        {
                            tag.Selected = true;
                        }
                    }
                }
            }

            listView.IsVisible = true;
            if (!string.IsNullOrEmpty(searchBar.Text))
            {
                // OrderByDescending on a bool puts selected, shown and hidden tags first, then
                // each group is sorted by name; the search text matches anywhere in the name,
                // ignoring case.
                listView.ItemsSource = list.Where(p => p.Name.Contains(
                    searchBar.Text, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.Selected || 
                    r.Selection == Tag.enSelection.Show ||
                    r.Selection == Tag.enSelection.Hide).ThenBy(p => p.Name);
            }
            else
            {
                listView.ItemsSource = list.OrderByDescending(r => r.Selected ||
                    r.Selection == Tag.enSelection.Show ||
                    r.Selection == Tag.enSelection.Hide).ThenBy(r => r.Name);
            }
            // The current filter is recorded as the baseline, so IsChanged reports only edits made
            // after this point; a search refresh keeps it.
            if (!keepBaseline)
                selection = CreateHash();
        }

        async void OnItemAdded(object sender, EventArgs e)
        {
            // DisplayPromptAsync returns null on Cancel, so only OK reaches Save, which validates
            // the name.
            string result = await DisplayPromptAsync("New Tag", "", "OK", "Cancel", "Tag Name");
            if (result != null)
            {
                // Play tags are tied to their game through GameID, while game tags use 0.
                Tag tag = new Tag()
                {
                    GameID = tagType == Tag.enTagType.Play ? game.ID : 0,
                    TagType = tagType,
                    IsDirty = true
                };
                Save(tag, result);
            }
        }
        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is Tag tag)
            {
                // Tapping a selected tag removes every play tag with the same name; tapping an
                // unselected one adds this instance unless that same object is already present.
                // Selected is flipped afterwards, and both Tags and HasTags raise changes so the
                // play's display refreshes.
                if (tagType == Tag.enTagType.Play)
                {
                    if (play.Tags == null)
                    {
                        play.Tags = new List<Tag>();
                    }
                    if (tag.Selected && play.Tags.Any(t => t.Name.Equals(tag.Name)))
                    {
                        play.Tags.RemoveAll(t => t.Name.Equals(tag.Name));
                    }
                    else if (!play.Tags.Contains(tag))
                    {
                        play.Tags.Add(tag);
                    }

                    tag.Selected = !tag.Selected;
                    play.OnPropertyChanged("Tags");
                    play.OnPropertyChanged("HasTags");
                }
                else if (tagType == Tag.enTagType.Game)
                {
                    // Same toggle against the game's GameTags when a game is set; without a game
                    // the tap edits the filter list instead.
                    if (game != null)
                    {
                        if (game.GameTags == null)
                        {
                            game.GameTags = new List<Tag>();
                        }
                        if (tag.Selected && game.GameTags.Any(t => t.Name.Equals(tag.Name)))
                        {
                            game.GameTags.RemoveAll(t => t.Name.Equals(tag.Name));
                        }
                        else if (!game.GameTags.Contains(tag))
                        {
                            game.GameTags.Add(tag);
                        }
                        game.OnPropertyChanged("GameTags");
                        tag.Selected = !tag.Selected;
                    }
                    else
                    {
                        if (filteredTags != null)
                        {
                            // Each tap moves one step through None, Show, Hide and back to None;
                            // the tag is added to the filter list on Show and removed when it
                            // returns to None.
                            if (canHide)
                            {
                                // Swap between Show - Hide - Unset
                                if (tag.Selection == Tag.enSelection.Hide && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    tag.Selection = Tag.enSelection.None;
                                    filteredTags.RemoveAll(t => t.Name.Equals(tag.Name));
                                }
                                else if (tag.Selection == Tag.enSelection.None && !filteredTags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    tag.Selection = Tag.enSelection.Show;
                                    filteredTags.Add(tag);
                                }
                                else if (tag.Selection == Tag.enSelection.Show && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    tag.Selection = Tag.enSelection.Hide;
                                    // The filter entry found by name may be a different object
                                    // from the tapped tag, so its Selection is set too for
                                    // CreateHash to see the Hide.
                                    filteredTags.First(t => t.Name.Equals(tag.Name)).Selection = Tag.enSelection.Hide;
                                }
                            }
                            else
                            {
                                // With canHide false the filter list is toggled as a plain set,
                                // the same way as the game and play lists.
                                if (tag.Selected && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    filteredTags.RemoveAll(t => t.Name.Equals(tag.Name));
                                }
                                else if (!filteredTags.Contains(tag))
                                {
                                    filteredTags.Add(tag);
                                }
                                tag.Selected = !tag.Selected;
                            }
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Validates in order: a blank name, a trimmed name already used by another loaded tag
        /// (exact case-sensitive match, skipping the tag's own ID so keeping the same name passes),
        /// then the characters '[', ']' and ','. Each failure only shows an alert; otherwise the
        /// trimmed name is saved and the list reloaded. Exceptions are logged, since an async void
        /// method has no caller to catch them.
        /// </summary>
        async void Save(Tag editingTag, string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    await DisplayAlert("No Tag Name", "Please enter a tag name", "OK");
                }
                else if (!list.IsNullOrEmpty() && list.Any(st => st.ID != editingTag.ID && st.Name.Equals(name.Trim())))
                {
                    if (tagType == Tag.enTagType.Play)
                    {
                        await DisplayAlert("Duplicate Tag Name", "A tag with this name already exists for this game", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Duplicate Tag Name", "A tag with this name already exists", "OK");
                    }
                }
                else if (name.Contains('[') || name.Contains(']') || name.Contains(','))
                {
                    await DisplayAlert("Invalid Characters", "Tag names cannot contain '[', ']' or ','", "OK");
                }
                else
                {
                    // On a rename, the play.Tags entry still carrying the old name is renamed too,
                    // because Update and taps match play tags by name and would otherwise lose the
                    // mark.
                    if (play != null && !string.IsNullOrWhiteSpace(editingTag.Name) && !play.Tags.IsNullOrEmpty())
                    {
                        Tag target = play.Tags.FirstOrDefault(t => string.Equals(t.Name, editingTag.Name));
                        if (target != null)
                        {
                            target.Name = name.Trim();
                        }
                    }
                    editingTag.Name = name.Trim();
                    await editingTag.Save();
                    Update();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
        /// <summary>
        /// Deletes the tag behind a context-menu item after a confirmation that reports how many
        /// plays or games link to it. The tag is first removed by name from the play, game or
        /// filter list open here, then its link rows and the tag itself are deleted and the list is
        /// reloaded.
        /// </summary>
        async void DeleteTag(object sender, EventArgs e)
        {
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem && menuItem.CommandParameter is Tag tag)
                {
                    if (tagType == Tag.enTagType.Play)
                    {
                        List<PlayTag> playTags = App.Database.GetPlayTagsByTag(tag.ID);
                        if (playTags.Count > 0)
                        {
                            if (await DisplayAlert("Delete Tag", $"Deleting this tag will remove it from {playTags.Count} play(s) which are using it.\nAre you sure you want to delete this tag?", "Yes", "No"))
                            {
                                if (!play.Tags.IsNullOrEmpty() && play.Tags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    play.Tags.RemoveAll(t => t.Name.Equals(tag.Name));
                                }
                                // The link rows and the tag are deleted on a background task, and
                                // Update waits for it so the reloaded list no longer contains the
                                // tag.
                                await Task.Run(() => {
                                    foreach (PlayTag playTag in playTags)
                                    {
                                        playTag.Delete();
                                    }
                                    tag.Delete();
                                });

                                Update();
                            }
                        }
                        else
                        {
                            if (await DisplayAlert("Delete Tag", $"Are you sure you want to delete this tag?\n{"(There are no plays using it)"}", "Yes", "No"))
                            {
                                if (!play.Tags.IsNullOrEmpty() && play.Tags.Any(t => t.Name.Equals(tag.Name)))
                                {
                                    play.Tags.RemoveAll(t => t.Name.Equals(tag.Name));
                                }
                                // With no linking plays only the tag row needs deleting.
                                await App.Database.DeleteItemAsync(tag);
                                Update();
                            }
                        }
                    }
                    else if (tagType == Tag.enTagType.Game)
                    {
                        List<GameTag> gameTags = App.Database.GetGameTagsByTag(tag.ID);
                        string message = $"Deleting this tag will remove it from {gameTags.Count} game(s) which are using it.\nAre you sure you want to delete this tag?";
                        if (gameTags.Count == 0)
                        {
                            message = $"Are you sure you want to delete this tag?\n{"(There are no games using it)"}";
                        }
                        if (await DisplayAlert("Delete Tag", message, "Yes", "No"))
                        {
                            // Removes the tag by name from the game's tags, or, when the game is
                            // absent or does not hold it, from the filter list.
                            if (game != null && !game.GameTags.IsNullOrEmpty() && game.GameTags.Any(t => t.Name.Equals(tag.Name)))
                            {
                                game.GameTags.RemoveAll(t => t.Name.Equals(tag.Name));
                            }
                            else if (!filteredTags.IsNullOrEmpty() && filteredTags.Any(t => t.Name.Equals(tag.Name)))
                            {
                                filteredTags.RemoveAll(t => t.Name.Equals(tag.Name));
                            }
                            await Task.Run(() => {
                                if (gameTags.Count > 0)
                                {
                                    foreach (GameTag gameTag in gameTags)
                                    {
                                        gameTag.Delete();
                                    }
                                }
                                tag.Delete();
                            });
                            Update();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
        /// <summary>
        /// Prompts with the current name filled in and passes the result to Save, which validates
        /// it and renames the same tag object, so its ID is kept.
        /// </summary>
        async void EditTag(object sender, EventArgs e)
        {
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem && menuItem.CommandParameter is Tag tag)
                {
                    string result = await DisplayPromptAsync("Edit Tag", "", "OK", "Cancel", "Tag Name", -1, null, tag.Name);
                    if (result != null)
                    {
                        Save(tag, result);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Debounces searching: on the first branch the first keystroke starts a 550 ms timer and
        /// later keystrokes only set pendingSearch, so one refresh covers a burst of typing. The
        /// other branch drops the timer and refreshes at once. Both paths call Update(true) so the
        /// filter baseline survives searching.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                if (searchTimer == null)
                {
                    searchTimer = new Timer(550);
                    searchTimer.Elapsed += SearchTimer_Elapsed;
                    searchTimer.Start();
                }
                pendingSearch = true;
            }
            else
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
                lastSearch = DateTime.Now;
                Update(true);
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a worker thread, so the timer is torn down here and
        /// Update, which touches controls, is queued on the main thread. Clearing searchTimer and
        /// pendingSearch lets the next keystroke start a new timer.
        /// </summary>
        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
                Device.BeginInvokeOnMainThread(() => {
                    Update(true);
                });
            }
        }

        /// <summary>
        /// A purchase that may already be under way (pending, unknown, purchasing or deferred) is
        /// rechecked rather than started again; otherwise a new purchase is made. Any returned
        /// error is shown, and IsPremium is raised in every case so premium-only controls bound to
        /// this page refresh.
        /// </summary>
        private async void Premium_Clicked(object sender, EventArgs e)
        {
            string errorMessage = "";
            if (App.PremiumState == Plugin.InAppBilling.PurchaseState.PaymentPending ||
                App.PremiumState == Plugin.InAppBilling.PurchaseState.Unknown ||
                App.PremiumState == Plugin.InAppBilling.PurchaseState.Purchasing ||
                App.PremiumState == Plugin.InAppBilling.PurchaseState.Deferred)
            {
                errorMessage = await App.CheckPremiumPurchase();
            }
            else
            {
                // Get Purchase
                errorMessage = await App.MakePurchase("TagList");
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await DisplayAlert("Purchase Failed", errorMessage, "OK");
            }
            OnPropertyChanged("IsPremium");
        }

        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            // Only acts with a game set; the filter and play constructors clear the toolbar.
            if (game != null)
            {
                await Navigation.PushAsync(new BGGTags(game), false);
            }
        }
    }
}
