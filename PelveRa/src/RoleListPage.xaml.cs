/*
 * Shows and edits the roles stored for one game, filtered by a search bar and ordered with
 * selected roles first. The page works in one of two modes. If it is built from a player score,
 * tapping a role toggles it in that score's role list, and a random pick is offered. If it is
 * built from a game, tapping a role opens a rename prompt and selection is turned off. Add, edit,
 * delete and convert-to-team handlers write to the database and then change the cached roles list
 * and the game's role list. Update then rebuilds the list view from that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoleListPage : ContentPage
    {
        /// <summary>
        /// Owning game; its ID scopes every role query and the duplicate-name check in Save.
        /// </summary>
        private Game game;
        /// <summary>
        /// Set only in player-score mode; its null-ness is what decides between selecting roles and
        /// renaming them.
        /// </summary>
        private PlayerScore playerScore;
        /// <summary>
        /// Cached copy of the game's roles, loaded from the database on the first Update and
        /// afterwards only changed by hand by the handlers below.
        /// </summary>
        private List<Role> roles;
        /// <summary>
        /// Time of the last search that refreshed at once; SearchBar_TextChanged compares it with
        /// the current time.
        /// </summary>
        private DateTime lastSearch = DateTime.Now;
        /// <summary>
        /// Marks that text changed while a timer was pending, so the timer's Elapsed handler knows
        /// it has a refresh to run.
        /// </summary>
        private bool pendingSearch;
        /// <summary>
        /// One-shot delay timer; null whenever no delayed search is waiting.
        /// </summary>
        private Timer searchTimer;

        public RoleListPage()
        {
            // Only loads the XAML, leaving game and playerScore unset.
            InitializeComponent();
        }

        public RoleListPage(Game game)
        {
            InitializeComponent();
            // Clears the toolbar items that InitializeComponent created, so this game-only mode
            // shows none of them.
            this.ToolbarItems.Clear();

            this.game = game;
        }

        public RoleListPage(PlayerScore playerScore)
        {
            InitializeComponent();

            // The game comes from the score's play, so both modes end up with game set.
            this.game = playerScore.Play.Game;
            this.playerScore = playerScore;
        }

        protected override void OnAppearing()
        {
            // The resume flag is used up here: the first appearance after a resume skips both the
            // base call and the list refresh, and clears the flag so the next appearance does
            // both.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }

            base.OnAppearing();
            Update();
        }

        private void Update()
        {
            // Loads from the database only once; later calls reuse the cached list, so handlers
            // must keep it in sync themselves.
            if (roles == null)
            {
                roles = App.Database.GetRoles(game.ID);
            }

            if (roles.IsNullOrEmpty())
            {
                // An empty or missing role list hides the list view instead of showing an empty
                // one.
                listView.IsVisible = false;
                return;
            }
            listView.IsVisible = true;

            // Update selected status now that roles have been pulled.
            if (playerScore != null)
            {
                // Selection flags are cleared and then set again from the score's roles, matched
                // by name rather than by reference, so role objects loaded separately still match.
                roles.ForEach(r => r.Selected = false);

                foreach (Role r in roles)
                {
                    if (!playerScore.Roles.IsNullOrEmpty() && playerScore.Roles.Any(role => role.Name.Equals(r.Name)))
                    {
                        r.Selected = true;
                    }
                }
            }
            else // Not in playscore context so disable select.
            {
                // Outside player-score mode no role can be selected, and tapping a role edits it
                // instead.
                roles.ForEach(r => r.CanSelect = false);
            }

            if (!string.IsNullOrEmpty(searchBar.Text))
            {
                // Case-insensitive substring filter, e.g. "spy" matches "Master Spy"; the result
                // is still ordered with selected roles first and then by name.
                listView.ItemsSource = roles.Where(p => p.Name.Contains(searchBar.Text, StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(r => r.Selected).ThenBy(p => p.Name);
            }
            else
            {
                listView.ItemsSource = roles.OrderByDescending(r => r.Selected).ThenBy(r => r.Name);
            }
        }

        private async void OnItemAdded(object sender, EventArgs e)
        {
            // A null result means the prompt was cancelled; an empty string still reaches Save,
            // which rejects it.
            string result = await DisplayPromptAsync("New Role", "", initialValue: "", maxLength: -1, keyboard: null, placeholder: "Role Name");
            if (result != null)
            {
                Save(new Role(), result);
            }
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            object item = e.Item;
            
            if (item is Role role)
            {
                // In player-score mode a tap toggles selection; the list order is not rebuilt
                // until the next Update.
                if (playerScore != null)
                {
                    SelectRole(role);
                }
                else
                {
                    string result = await DisplayPromptAsync("Edit Role", "", initialValue: role.Name, maxLength: -1, keyboard: null, placeholder: "Role Name");
                    if (result != null)
                    {
                        Save(role, result);
                    }
                }
            }
        }

        private async void Delete(object sender, EventArgs e)
        {
            Role role;
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem && menuItem.CommandParameter is Role)
                {
                    role = (Role)menuItem.CommandParameter;
                    // Player-score links that use this role; their count decides which
                    // confirmation text appears and whether the links must be deleted first.
                    List<PlayerScoreRole> roleUsage = App.Database.GetPlayerScoreRoles(role);
                    if (roleUsage.Count > 0)
                    {
                        if (await DisplayAlert("Delete Role", $"Deleting this role will unassign it from {roleUsage.Count} player scores which are using it.\nAre you sure you want to delete this role?", "Yes", "No"))
                        {
                            // The links and then the role are deleted on a worker thread; the
                            // cached list, the score and the view are changed only after the await
                            // returns.
                            await Task.Run(() =>
                            {
                                foreach (PlayerScoreRole psr in roleUsage)
                                {
                                    psr.Delete();
                                }
                                role.Delete();
                                if (!game.Roles.IsNullOrEmpty() && game.Roles.Contains(role))
                                {
                                    game.Roles.Remove(role);
                                }
                            });
                            // The cached list is edited by hand because Update never reloads it
                            // once it is loaded.
                            roles.Remove(role);

                            // Also remove from the player score 'working object' in the play editor so it doesn't appear on the screen anymore.
                            if (playerScore != null && !playerScore.Roles.IsNullOrEmpty() && playerScore.Roles.Any(t => t.Name.Equals(role.Name)))
                            {
                                // Matched by name, like the selection matching in Update.
                                playerScore.Roles.RemoveAll(t => t.Name.Equals(role.Name));
                            }

                            Update();
                        }                            
                    }
                    else
                    {
                        // Same removal steps as above, with no links to delete and no background
                        // task.
                        if (await DisplayAlert("Delete Role", "Are you sure you want to delete this role?\n(It is not assigned to any player scores)", "Yes", "No"))
                        {
                            role.Delete();
                            if (!game.Roles.IsNullOrEmpty() && game.Roles.Contains(role))
                            {
                                game.Roles.Remove(role);
                            }
                            roles.Remove(role);

                            // Also remove from the player score 'working object' in the play editor so it doesn't appear on the screen anymore.
                            if (playerScore != null && !playerScore.Roles.IsNullOrEmpty() && playerScore.Roles.Any(t => t.Name.Equals(role.Name)))
                            {
                                playerScore.Roles.RemoveAll(t => t.Name.Equals(role.Name));
                            }

                            Update();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the prompt or the delete is logged and the handler stops, so a
                // partial delete leaves later steps undone.
                Log.WriteError(ex, true);
                return;
            }
        }

        private async void ConvertToTeam(object sender, EventArgs e)
        {
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem && menuItem.CommandParameter is Role)
                {
                    Role role = (Role)menuItem.CommandParameter;
                    if (await DisplayAlert("Convert To Team", "Due to BGG not having a separate entry for teams and roles PelveRa cannot always tell " +
                                                                "which is which on import. " +
                                                                "By default any team named 'Team X' will be assigned a team and anything else will be assigned a role. " +
                                                                "If this is wrong, roles which are actually teams can be converted to a valid team name " +
                                                                "using this tool. This will remove the role, continue?", "Yes", "No"))
                    {
                        // The chosen team name, e.g. "Team 3", is written to each score that used
                        // this role.
                        string result = await DisplayActionSheet("Team", "Cancel", null, new string[] { "Team 1", "Team 2", "Team 3", "Team 4", "Team 5", "Team 6", "Team 7", "Team 8" });

                        // DisplayActionSheet returns the cancel button's text when that button is
                        // pressed, so both null and "Cancel" count as no choice.
                        if (result != null && result != "Cancel")
                        {
                            // Go ahead and clean up the roles and convert the teams
                            // Any team must first be removed, and all roles must be re-added
                            List<PlayerScore> playScores = App.Database.GetPlayerScores(game);

                            // Each player score of the game is checked: its Roles list is rebuilt
                            // from its stored links, leaving out the converted role. A link to the
                            // converted role sets Team and marks the score dirty, and only dirty
                            // scores are saved.
                            foreach (PlayerScore playScore in playScores)
                            {
                                List<PlayerScoreRole> psrl = App.Database.GetPlayerScoreRoles(playScore.ID);

                                if (!psrl.IsNullOrEmpty())
                                {
                                    // Roles is rebuilt only for scores that have links; scores
                                    // with none keep their current list.
                                    playScore.Roles = new List<Role>();
                                    foreach (PlayerScoreRole psr in psrl)
                                    {
                                        // Loads the link's data so that psr.Role can be added
                                        // below.
                                        psr.LoadData();

                                        if (psr.RoleID == role.ID)
                                        {
                                            // Convert to team
                                            playScore.Team = result;
                                            playScore.IsDirty = true;
                                        }
                                        else
                                        {
                                            // re-save as a role
                                            playScore.Roles.Add(psr.Role);
                                        }
                                    }
                                }

                                if (playScore.IsDirty)
                                {
                                    playScore.Save(null, true);
                                }
                            }

                            // The role is deleted only after every affected score has been
                            // converted.
                            role.Delete();
                            if (!game.Roles.IsNullOrEmpty() && game.Roles.Contains(role))
                            {
                                game.Roles.Remove(role);
                            }
                            roles.Remove(role);

                            // The view is reloaded from the database directly instead of through
                            // Update, so this skips the search filter and the ordering.
                            listView.ItemsSource = App.Database.GetRoles(game.ID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
                return;
            }
        }

        private async void RandomClicked(object sender, EventArgs e)
        {
            // Nothing to pick from, so no prompt is shown.
            if (roles.IsNullOrEmpty())
            {
                return;
            }

            string result = await DisplayPromptAsync("Randomise Role", "Enter how many roles to randomly choose for this player.", initialValue: "1", keyboard: Keyboard.Numeric);
            
            // Only a positive whole number starts a pick; a cancelled prompt, text or zero does
            // nothing.
            if (!string.IsNullOrEmpty(result) && int.TryParse(result, out int choose) && choose > 0)
            {
                // Earlier selections are cleared, so the random pick replaces them instead of
                // adding to them.
                roles.ForEach(r => r.Selected = false);
                playerScore.Roles = new List<Role>();
                Random rand = new Random((int)DateTime.Now.Ticks);
                for (int i = 1; i <= choose; i++)
                {
                    // A random start index; the loop below walks forward and wraps to 0 until it
                    // finds an unselected role, and stops after one full circle.
                    int index = rand.Next(roles.Count);
                    int initialIndex = index;
                    while (roles[index].Selected)
                    {
                        index++;
                        if (index >= roles.Count)
                        {
                            index = 0;
                        }
                        // With all roles already selected the walk returns to its start; e.g. 3
                        // roles and choose = 5 leaves the last two picks with nothing to add.
                        if (index == initialIndex)
                        {
                            break;
                        }
                    }
                    Role newRole = roles[index];
                    // The guard stops the all-selected case from toggling a chosen role back off.
                    if (!newRole.Selected)
                    {
                        SelectRole(newRole);
                    }
                }
            }
        }

        private void SelectRole(Role role)
        {
            if (playerScore.Roles == null)
            {
                playerScore.Roles = new List<Role>();
            }

            // Removal is by name, so every entry with that name is removed; adding checks the
            // reference, which stops the same object being added twice.
            if (role.Selected && playerScore.Roles.Any(t => t.Name.Equals(role.Name)))
            {
                playerScore.Roles.RemoveAll(t => t.Name.Equals(role.Name));
            }
            else if (!playerScore.Roles.Contains(role))
            {
                playerScore.Roles.Add(role);
            }

            // The flag is flipped after the list change, so the check above sees the state before
            // the tap.
            role.Selected = !role.Selected;
            // Raises change notices for Roles and RoleDisplayString so that bindings on the score
            // refresh.
            playerScore.OnPropertyChanged("Roles");
            playerScore.OnPropertyChanged("RoleDisplayString");
        }

        private async void Save(Role role, string name)
        {
            // Checks run in this order: empty name, then duplicate name, then banned characters;
            // the first failure alerts and returns without saving.
            if (string.IsNullOrEmpty(name))
            {
                await DisplayAlert("No Name", "Please enter a name.", "OK");
                return;
            }

            // Case-insensitive duplicate check among this game's roles on the trimmed name. The
            // row with this role's own ID is skipped, so saving a role under its current name
            // passes; " Spy " would clash with an existing "spy".
            if (DatabaseBase.Database.ExecuteScalar<int>($"Select Count(Name) From Role Where ID <> ? and lower(Name) == ? and {nameof(Role.GameID)} = ?", role.ID, name.Trim().ToLower(), game.ID) > 0)
            {
                await DisplayAlert("Role Exists", "A role with this name already exists for this game.", "OK");
                return;
            }

            // The character check runs on the name as typed, before trimming.
            if (name.Contains("／") || name.Contains(","))
            {
                await DisplayAlert("Invalid Characters", "Role names cannot contain '／' or ','", "OK");
                return;
            }

            role.Name = name.Trim();            
            role.GameID = game.ID;
            // The role is saved before it is added to the in-memory lists, so Update shows it only
            // after the save has finished.
            await role.Save();

            if (game.Roles == null)
            {
                game.Roles = new List<Role>();
            }
            // Reference checks stop an edited role being added to a list twice.
            if (!game.Roles.Contains(role))
            {
                game.Roles.Add(role);
            }
            if (!roles.Contains(role))
            {
                roles.Add(role);
            }

            Update();
        }

        private async void EditRole(object sender, EventArgs e)
        {
            try
            {
                if (sender is Xamarin.Forms.MenuItem menuItem && menuItem.CommandParameter is Role)
                {
                    Role role = (Role)menuItem.CommandParameter;

                    // Same rename flow as a tap outside player-score mode, but reached from the
                    // item's menu so it also works while selecting.
                    string result = await DisplayPromptAsync("Edit Role", "", initialValue: role.Name, maxLength: -1, keyboard: null, placeholder: "Role Name");
                    if (result != null)
                    {
                        Save(role, result);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
                return;
            }
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Implement a small delay to limit the amount of keystrokes hitting the database from a rapid typist.
            bool newSearch = (lastSearch - DateTime.Now).TotalMilliseconds < 500;

            if (newSearch)
            {
                // Only the first rapid keystroke creates and starts the 550 ms timer; later ones
                // just set pendingSearch, so the refresh runs 550 ms after that first keystroke.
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
                // Immediate path: any waiting timer is taken down, the search time is recorded and
                // the list refreshes at once.
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;
                lastSearch = DateTime.Now;
                Update();
            }            
        }

        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread, so the teardown happens here and the refresh is sent to the
            // main thread, where the list view can be touched.
            if (pendingSearch)
            {
                searchTimer.Stop();
                searchTimer.Elapsed -= SearchTimer_Elapsed;
                searchTimer = null;
                pendingSearch = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    Update();
                });
            }
        }
    }
}
