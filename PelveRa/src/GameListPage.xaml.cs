/*
 * Shows the games from the app database in a list and lets the user filter, search and sort them,
 * with a tap doing something different for each screen type: opening stats, starting a play,
 * toggling a multi-selection or swapping the game on an existing play page. Refresh loads the
 * games on a background task and then calls Update. Update rebuilds filteredGameList through the
 * game type, BGG status, ownership and tag filters, then assigns a searched and sorted view to
 * listView on the main thread. Filter choices are loaded from and saved to preference keys.
 * OnAppearing saves changed filters and chooses between a full reload and a re-filter, and the
 * needsUpdating flag forces the next appearance to reload both filters and games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PelveRa.Data;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GameListPage : ContentPage
    {
        /// <summary>
        /// Keys passed to TagListPage and TypeFilter so the tag, game type and BGG status filter
        /// choices are loaded and saved between sessions.
        /// </summary>
        public const string SaveTags = "GameListTags";
        public const string SaveTypes = "GameListTypes";
        public const string SaveStatus = "GameListBGGStatus";
        private enscreenType screenType;
        /// <summary>
        /// Gets or sets the screen (list) type.
        /// </summary>
        /// <value>
        /// The type of the screen.
        /// </value>
        public enscreenType ScreenType
        {
            get { return screenType; }
            set
            {
                // Raises the change only when the value really differs; unlike the ownership
                // setters below, this setter does not re-run Update.
                if (value != screenType)
                {
                    screenType = value;
                    OnPropertyChanged("ScreenType");
                }
            }
        }

        private bool showStatus;
        /// <summary>
        /// Mirrors BGG.IsLoggedIn, read again in the constructor and on every OnAppearing; changing
        /// it does not re-filter the list.
        /// </summary>
        public bool ShowStatus
        {
            get => showStatus;
            set
            {
                if (showStatus != value)
                {
                    showStatus = value;
                    OnPropertyChanged("ShowStatus");
                }
            }
        }

        private bool notOwned;
        public bool NotOwned
        {
            get => notOwned;
            set
            {
                if (notOwned != value)
                {
                    notOwned = value;
                    OnPropertyChanged("NotOwned");
                    // Re-filters at once so a ticked or unticked ownership option updates the list
                    // without waiting for OnAppearing; Owned and NotInCollection behave the same
                    // way.
                    Update();
                }
            }
        }

        private bool owned;
        public bool Owned
        {
            get => owned;
            set
            {
                if (owned != value)
                {
                    owned = value;
                    OnPropertyChanged("Owned");
                    Update();
                }
            }
        }

        private bool notInCollection;
        public bool NotInCollection
        {
            get => notInCollection;
            set
            {
                if (notInCollection != value)
                {
                    notInCollection = value;
                    OnPropertyChanged("NotInCollection");
                    Update();
                }
            }
        }

        /// <summary>
        /// Set by Update in MultiSelect mode when every loaded game is selected, and read by
        /// ImgSource to choose the header icon.
        /// </summary>
        private bool allSelected = false;
        /// <summary>
        /// Games chosen before this page opened in MultiSelect mode; Update matches them to loaded
        /// games by ID to restore Selected and PickerVote.
        /// </summary>
        private List<Game> selectedGames;
        private List<Game> games;
        /// <summary>
        /// When true, the next OnAppearing goes through Refresh, which also rebuilds every filter
        /// from its saved preferences.
        /// </summary>
        private bool needsUpdating = false;
        /// <summary>
        /// Null until the first Update, then rebuilt from scratch on each Update so the filters
        /// never change the games list itself.
        /// </summary>
        private List<Game> filteredGameList;
        private List<FilterItem> TypeFilters;
        private List<FilterItem> BGGFilters;
        private TypeFilter typeFilterScreen;
        /// <summary>
        /// One list instance shared with TagListPage, which fills it on Load; Update and
        /// TagFilterLabel read the same instance.
        /// </summary>
        private List<Tag> filteredTags;
        private TagListPage tagListPage;
        /// <summary>
        /// Once Update has run, only games that passed the filters are returned, so a selected game
        /// that is filtered out is left out; before that, the full games list is used.
        /// </summary>
        public List<Game> SelectedGames
        {
            get
            {
                if (filteredGameList == null)
                {
                    return games.Where(g => g.Selected).ToList();
                }
                return filteredGameList.Where(g => g.Selected).ToList();
            }
        }
        public bool NotEmpty => !games.IsNullOrEmpty();
        private ObjectGroup savedList;
        private PlayPage PlayPage;
        public string ImgSource
        {
            // Header icon that shows whether every game is selected, refreshed by the ImgSource
            // change that Update raises.
            get { if (allSelected) { return "Icon_m.png"; } else { return "silhouette.png"; } }
        }

        /// <summary>
        /// Scroll state for listView_Scrolled: the last ScrollY seen and which way the add button
        /// was last moved.
        /// </summary>
        private bool lastDirectionWasUp;
        private double prevY;

        /// <summary>
        /// Initializes a new instance of the <see cref="GameListPage"/> class.
        /// </summary>
        /// <param name="screenType">Type of the screen.</param>
        public GameListPage(enscreenType screenType)
        {
            InitializeComponent();
            ScreenType = screenType;
            ShowStatus = BGG.IsLoggedIn;
            BindingContext = this;

            // A new page starts with a null list, so a fresh one is made and handed to
            // TagListPage, whose Load fills it from the SaveTags key.
            if (filteredTags == null)
            {
                filteredTags = new List<Tag>();
            }
            tagListPage = new TagListPage(filteredTags);
            tagListPage.Load(SaveTags);

            // Each Create call builds its FilterItem list, and the TypeFilter built on it with the
            // matching key loads the saved ticks into those items.
            CreateGameTypeFilters();
            typeFilterScreen = new TypeFilter(TypeFilters, false, SaveTypes);
            typeFilterScreen.Load();

            CreateBGGStatusFilters();
            typeFilterScreen = new TypeFilter(BGGFilters, false, SaveStatus);
            typeFilterScreen.Load();
            
            // The filter panel opens expanded when any tag is stored or any type or status filter
            // is ticked, so active filtering is visible on arrival.
            if (!filteredTags.IsNullOrEmpty() ||
                (!BGGFilters.IsNullOrEmpty() && BGGFilters.Any(f=>f.IsSelected)) ||
                (!TypeFilters.IsNullOrEmpty() && TypeFilters.Any(f=>f.IsSelected)))
            {
                pnlFilters.IsVisible = true;
                expandImg.Source = "collapse.png";
            }

            // Only marks the page stale; the reload happens on the next OnAppearing rather than
            // while the page may be hidden.
            MessagingCenter.Subscribe<MainPage>(this, "RefreshGames", sender =>
            {
                needsUpdating = true;
            });
            // Pull-to-refresh goes through Refresh, which ends by clearing listView.IsRefreshing.
            ICommand refreshCommand = new Command(async () =>
            {
                await Refresh();
            });

            listView.RefreshCommand = refreshCommand;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GameListPage"/> class.
        /// </summary>
        /// <param name="selectedGames">The selected games.</param>
        /// <param name="savedList">The saved list.</param>
        public GameListPage(List<Game> selectedGames, ObjectGroup savedList) : this(enscreenType.MultiSelect)
        {
            // Runs after the chained MultiSelect constructor, so filters and bindings are already
            // set up when the selection is stored.
            this.selectedGames = selectedGames;
            this.savedList = savedList;
            // Forces the first OnAppearing to call Refresh, whose Update then marks the games in
            // selectedGames as selected.
            needsUpdating = true;
        }

        public GameListPage(PlayPage playPage) : this(enscreenType.GameChange)
        {
            // Kept so a tap in GameChange mode can hand the chosen game back to this play page.
            PlayPage = playPage;
        }

        /// <summary>
        /// State used by SearchBar_TextChanged to hold back re-filtering while the user is typing.
        /// </summary>
        private DateTime lastSearch = DateTime.Now;
        private bool pendingSearch;
        System.Timers.Timer? searchTimer;

        /// <summary>
        /// When overridden, allows application developers to customize behavior immediately prior to the <see cref="T:Xamarin.Forms.Page" /> becoming visible.
        /// </summary>
        protected async override void OnAppearing()
        {
            try
            {
                // One appearance after the app resumes is skipped and the flag cleared, so the
                // list and filters are left as they were.
                if (App.IsResuming)
                {
                    App.IsResuming = false;
                    return;
                }
                base.OnAppearing();
                ShowStatus = BGG.IsLoggedIn;
                var update = false;
                // Changed tag choices are saved and their label refreshed; update records that a
                // re-filter is needed even if no reload happens.
                if (tagListPage!=null && tagListPage.IsChanged())
                {
                    OnPropertyChanged("TagFilterLabel");
                    tagListPage.Save(SaveTags);
                    update = true;
                }
                if ((typeFilterScreen!=null)&&(typeFilterScreen.IsChanged()))
                {
                    OnPropertyChanged("TypeFilterLabel");
                    OnPropertyChanged("BGGFilterLabel");
                    typeFilterScreen.Save();
                    update = true;
                }
                // A full reload runs when nothing is loaded yet, a reload was requested, or the
                // list has never had a source; otherwise only changed filters cause a cheaper
                // re-filter of the games already in memory.
                if ((games.IsNullOrEmpty())||(needsUpdating)||listView.ItemsSource == null)
                {
                    await Refresh();
                    needsUpdating = false;
                }
                else if (update)
                {
                    Update();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Updates the list.
        /// </summary>
        private void Update()
        {
            OnPropertyChanged("NotEmpty");
            // With no games the list is hidden and every filter and sort step is skipped, leaving
            // filteredGameList as it was.
            if (games.IsNullOrEmpty())
            {
                listView.IsVisible = false;
                return;
            }
            listView.IsVisible = true;

            // In MultiSelect mode the Selected flag of each loaded game is reset from
            // selectedGames, so a game missing from that list ends up unselected.
            if (ScreenType == enscreenType.MultiSelect)
            {
                foreach (var game in games)
                {
                    // For example, if selectedGames holds IDs 3 and 7, only the loaded games with
                    // IDs 3 and 7 become selected and take their PickerVote from those entries.
                    if ((!selectedGames.IsNullOrEmpty()) && (selectedGames.Any(g =>g.ID == game.ID)))
                    {
                        game.PickerVote = selectedGames.First(g => g.ID == game.ID).PickerVote;
                        game.Selected = true;
                    }
                    else
                    {
                        game.Selected = false;
                    }
                }
                // True only when no game is unselected; with three games of which two are selected
                // it is false and the icon stays silhouette.png.
                allSelected = !games.Any(g => !g.Selected);
                OnPropertyChanged("ImgSource");
            }
            else if (ScreenType == enscreenType.SingleSelect || ScreenType == enscreenType.GameChange)
            {
                // Single-pick modes clear every flag so no game is pinned to the top by the
                // Selected-first sort; List mode leaves the flags as they are.
                foreach (var game in games)
                {
                    game.Selected = false;
                }               
            }

            filteredGameList = new List<Game>();
            filteredGameList.AddRange(games);

            if (!TypeFilters.IsNullOrEmpty())
            {
                if (TypeFilters.Any(f=>f.IsSelected))
                {
                    // Keeps a game when its GameTypeEnum name equals the Name of any ticked type
                    // filter, using an exact, case-sensitive comparison.
                    filteredGameList = filteredGameList.Where(g =>
                        TypeFilters.Any(f=>f.IsSelected && string.Equals(f.Name, g.GameTypeEnum.ToString()))).ToList();
                }
            }

            if (!BGGFilters.IsNullOrEmpty())
            {
                if (BGGFilters.Any(f=>f.IsSelected))
                {
                    // Each ticked status Name is parsed as a Game.enBGGStatus member, and a game
                    // stays if its status flags contain any one of them; Enum.Parse throws for a
                    // name that is not a member.
                    filteredGameList = filteredGameList.Where(g =>
                        BGGFilters.Any(f=>f.IsSelected && g.BGGStatusEnum.HasFlag((Game.enBGGStatus)Enum.Parse(typeof(Game.enBGGStatus), f.Name)))).ToList();
                }
            }

            // Owned, NotOwned and NotInCollection keep a game in any one of the ticked states, as
            // the BGG status filter does.
            if (Owned || NotOwned || NotInCollection)
            {
                filteredGameList = filteredGameList.Where(g =>
                    (Owned && g.IsOwned) || (NotOwned && !g.IsOwned) || (NotInCollection && !g.IsInCollection)).ToList();
            }

            // Tag filtering runs in two passes over filteredGameList, first the Show tags and then
            // the Hide tags, and only Game-type tags take part in either pass.
            if (!filteredTags.IsNullOrEmpty())
            {
                #region show
                if (filteredTags.Any(t => t.Selection == Tag.enSelection.Show))
                {
                    // Walks backwards so RemoveAt does not shift the games that are still to be
                    // checked.
                    for(int i = filteredGameList.Count - 1; i>=0; i--)
                    {
                        var passed = false;
                        Game game = filteredGameList[i];
                        if (!game.GameTagIDs.IsNullOrEmpty())
                        {
                            foreach (var tag in filteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Show))
                            {
                                // In All mode the game is removed as soon as one Show tag is
                                // missing, and the break stops it from being removed twice.
                                if ((tagListPage!= null) && (tagListPage.AnyAll == TagListPage.enAnyAll.All))
                                {
                                    if (!game.GameTagIDs.Contains(tag.ID))
                                    {
                                        filteredGameList.RemoveAt(i);
                                        break;
                                    }
                                }
                                else
                                {
                                    // In Any mode one matching Show tag is enough to keep the
                                    // game.
                                    if (game.GameTagIDs.Contains(tag.ID))
                                    {
                                        passed = true;
                                        break;
                                    }
                                }
                            }
                            // In Any mode a game that matched none of the Show tags is removed
                            // here; in All mode it was already removed inside the loop or it
                            // passed.
                            if ((!passed)&&(tagListPage!=null)&&(tagListPage.AnyAll == TagListPage.enAnyAll.Any))
                            {
                                filteredGameList.RemoveAt(i);
                            }
                        }
                        else
                        {
                            // A game with no tags cannot carry a Show tag, so it is removed in
                            // either mode.
                            filteredGameList.RemoveAt(i);
                        }
                    }
                }
                #endregion
                #region hide
                if (filteredTags.Any(t => t.Selection == Tag.enSelection.Hide))
                {
                    // Unlike the Show pass, a game with no tags is kept here, since it carries
                    // none of the hidden tags.
                    for(int i = filteredGameList.Count - 1; i>=0; i--)
                    {
                        var passed = true;
                        Game game = filteredGameList[i];
                        if (!game.GameTagIDs.IsNullOrEmpty())
                        {
                            foreach (var tag in filteredTags.Where(t => t.TagType == Tag.enTagType.Game && t.Selection == Tag.enSelection.Hide))
                            {
                                // In Any mode one matching Hide tag removes the game.
                                if ((tagListPage!= null) && (tagListPage.AnyAll == TagListPage.enAnyAll.Any))
                                {
                                    if (game.GameTagIDs.Contains(tag.ID))
                                    {
                                        filteredGameList.RemoveAt(i);
                                        break;
                                    }
                                }
                                else
                                {
                                    // In All mode one missing Hide tag is enough to keep the game.
                                    if (!game.GameTagIDs.Contains(tag.ID))
                                    {
                                        passed = false;
                                        break;
                                    }
                                }
                            }
                            // In All mode the game is removed only if it has every Hide tag: with
                            // Hide tags A and B, a game tagged A and B goes, and a game tagged
                            // only A stays.
                            if ((passed)&&(tagListPage!=null)&&(tagListPage.AnyAll == TagListPage.enAnyAll.All))
                            {
                                filteredGameList.RemoveAt(i);
                            }
                        }
                    }
                }
                #endregion
            }
            // ItemsSource is assigned on the main thread because Update is also reached from
            // Refresh after a background load.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The sort choice is read from the GameListSort preference each time, defaulting
                // to LastPlayDesc; the stored name must match an enSort member.
                Sort = (enSort)Enum.Parse(typeof(enSort), Preferences.Get("GameListSort", "LastPlayDesc"));
                switch (Sort)
                {
                    case enSort.LastPlayDesc:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            // Every sort puts selected games first; the search is a
                            // case-insensitive substring match on Title, done by lowering both
                            // sides.
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenByDescending(p => p.LastPlayDateTime);

                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenByDescending(p => p.LastPlayDateTime);
                        }
                        break;
                    case enSort.LastPlay:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenBy(p => p.LastPlayDateTime);
                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenBy(p => p.LastPlayDateTime);
                        }
                        break;
                    case enSort.AlphaDesc:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenByDescending(p => p.SortTitle);
                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenByDescending(p => p.SortTitle);
                        }
                        break;
                    case enSort.Alpha:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenBy(p => p.SortTitle);
                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenBy(p => p.SortTitle);
                        }
                        break;
                    case enSort.CountDesc:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            // Play-count sorts break ties by SortTitle, so games with the same
                            // count stay in a steady alphabetical order.
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenByDescending(p => p.PlayCount).ThenBy(p => p.SortTitle);
                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenByDescending(p => p.PlayCount).ThenBy(p => p.SortTitle);
                        }
                        break;
                    case enSort.Count:
                        if (!string.IsNullOrEmpty(searchBar.Text))
                        {
                            listView.ItemsSource = filteredGameList.Where(p => p.Title.ToLower().Contains(searchBar.Text.ToLower())).OrderByDescending(g => g.Selected).ThenBy(p => p.PlayCount).ThenBy(p => p.SortTitle);
                        }
                        else
                        {
                            listView.ItemsSource = filteredGameList.OrderByDescending(g => g.Selected).ThenBy(p => p.PlayCount).ThenBy(p => p.SortTitle);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Called when [item added].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private async void OnItemAdded(object sender, EventArgs e)
        {
            try
            {
                // Opens the game editor on a new Game built with an empty string.
                await Navigation.PushAsync(new GamePage(new Game("")),
                    false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Called when [item selected].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ItemTappedEventArgs"/> instance containing the event data.</param>
        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Taps on anything other than a Game are ignored.
                if (e.Item is Game item)
                {
                    switch (ScreenType)
                    {
                        case enscreenType.List:
                            // In List mode a tap opens the stats page for that game's ID.
                            var gpage = new GameStatsPage(item.ID);
                            await Navigation.PushAsync(gpage, false);
                            break;
                        case enscreenType.SingleSelect:
                            // The play page is fully initialised before this page is removed and
                            // the root page navigates, so the switch happens only once the play
                            // page is ready.
                            PlayPage pp = new PlayPage(item);
                            await pp.InitialiseAsync(true, true);
                            // Removes this page only when it sits on a stack that has other pages,
                            // which keeps RemovePage from acting on a page that is not there or is
                            // the only one.
                            if (Navigation.NavigationStack.Count>1 && Navigation.NavigationStack.Contains(this))
                            {
                                Navigation.RemovePage(this);
                            }
                            App.RootPage.NavigateToPlayPage(pp);
                            break;
                        case enscreenType.MultiSelect:
                            // In MultiSelect mode a tap only toggles the flag; the list is not
                            // re-sorted until the next Update.
                            item.Selected = !item.Selected;
                            break;
                        case enscreenType.GameChange:   
                            // The chosen game is given to the play page that opened this list, and
                            // this page is then popped to return to it.
                            PlayPage.ChangeGame(item);
                            await Navigation.PopAsync(false);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// When overridden, allows application developers to customize behavior when the hardware back button is pressed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Opens the root page's side menu and returns true, so the back press neither pops
            // this page nor leaves the app.
            App.RootPage.IsPresented = true;
            return true;
        }

        private async Task Refresh()
        {
            // When a reload was requested, the tag, type and status filters are rebuilt from their
            // saved preferences before the games are reloaded, and the panel is expanded if any
            // are active.
            if (needsUpdating)
            {
                if (filteredTags == null)
                {
                    filteredTags = new List<Tag>();
                }
                tagListPage = new TagListPage(filteredTags);
                tagListPage.Load(SaveTags);

                CreateGameTypeFilters();
                typeFilterScreen = new TypeFilter(TypeFilters, false, SaveTypes);
                typeFilterScreen.Load();

                CreateBGGStatusFilters();
                typeFilterScreen = new TypeFilter(BGGFilters, false, SaveStatus);
                typeFilterScreen.Load();
                
                if (!filteredTags.IsNullOrEmpty() ||
                    (!BGGFilters.IsNullOrEmpty() && BGGFilters.Any(f=>f.IsSelected)) ||
                    (!TypeFilters.IsNullOrEmpty() && TypeFilters.Any(f=>f.IsSelected)))
                {
                    pnlFilters.IsVisible = true;
                    expandImg.Source = new FileImageSource() {File = "collapse.png"};
                }
            }
            // The database read runs off the UI thread; Update then posts the ItemsSource change
            // back to the main thread.
            await Task.Run(() => games = App.Database.GetGamesWithPlayDetails());
            Update();
            // Ends the pull-to-refresh spinner whether or not Refresh was started by a pull.
            listView.IsRefreshing = false;
        }

        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Scrolling down needs a jump of more than 10 and scrolling up more than 20 between
            // two events, so small jitters do not move the button back and forth.
            if ((e.ScrollY > prevY) && (Math.Abs(e.ScrollY - prevY) > 10))
            {
                if (!lastDirectionWasUp)
                {
                    addButton.Source = "plus.png";
                    await addButton.TranslateTo(55, 0, 250, Easing.Linear);
                    // The button slides 55 units to the right over 250 ms and its label is hidden
                    // almost at once (10 ms), leaving a compact plus icon.
                    await addButtonText.FadeTo(0, 10, Easing.Linear);
                }
                lastDirectionWasUp = true;
            }
            else if ((e.ScrollY < prevY) && (Math.Abs(e.ScrollY - prevY) > 20))
            {
                // The button returns to its place over 250 ms and its label fades back in over 500
                // ms, but only if it had been moved aside before.
                if (lastDirectionWasUp)
                {
                    await addButton.TranslateTo(0, 0, 250, Easing.Linear);
                    addButton.Source = "addBlank.png";
                    await addButtonText.FadeTo(1, 500, Easing.Linear);
                }
                lastDirectionWasUp = false;
            }
            // prevY is updated on every event, so the thresholds compare neighbouring events: from
            // 100 to 85 is a change of 15, under 20, so nothing moves, and the next event is
            // measured from 85.
            prevY = e.ScrollY;
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((lastSearch - DateTime.Now).TotalMilliseconds < 500)
            {
                if (searchTimer==null)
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
        
        /// <summary>
        /// Counts every tag stored in filteredTags, whatever its Show or Hide choice; for example,
        /// three stored tags show as Tags (3).
        /// </summary>
        public string TagFilterLabel
        {
            get
            {
                if (!filteredTags.IsNullOrEmpty())
                {
                    return $"Tags ({filteredTags.Count})";
                }
                else
                {
                    return "Tags";
                }
            }
        }

        /// <summary>
        /// Shows how many status filters are ticked, for example BGG Status (2), and falls back to
        /// the plain label when none are ticked or the list is empty.
        /// </summary>
        public string BGGFilterLabel
        {
            get
            {
                if (!BGGFilters.IsNullOrEmpty())
                {
                    if (BGGFilters.Count(f => f.IsSelected) > 0)
                    {
                        return $"BGG Status ({BGGFilters.Count(f => f.IsSelected)})";
                    }
                }
                return "BGG Status";

            }
        }

        /// <summary>
        /// Built the same way as BGGFilterLabel, from the ticked game type filters.
        /// </summary>
        public string TypeFilterLabel
        {
            get
            {
                if (!TypeFilters.IsNullOrEmpty())
                {
                    if (TypeFilters.Count(f => f.IsSelected) > 0)
                    {
                        return $"Game Type ({TypeFilters.Count(f => f.IsSelected)})";
                    }
                }
                return "Game Type";

            }
        }
    }
}
