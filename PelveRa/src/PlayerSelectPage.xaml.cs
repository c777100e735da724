/*
 * Lets the user choose which players take part in a play, keeping the play's PlayerScores in step
 * with the choices. Players load from the database on appearing and are wrapped in
 * SelectablePlayer entries in selectionList, which holds the Selected flag and the PlayerScore
 * linking each player to the play. Taps, new players and the anonymous-player control change both
 * selectionList and play.PlayerScores, then rebuild listView from selectionList. Update filters
 * that list by the search text and sorts it by the option chosen in Sort_Clicked, always with
 * selected players first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerSelectPage
    {
        /// <summary>
        /// Source for listView: one entry per loaded player, plus any anonymous players in the
        /// play. It is never bound directly; Update and anonCount_ValueChanged build a filtered,
        /// ordered view of it into ItemsSource.
        /// </summary>
        public List<SelectablePlayer> selectionList;

        /// <summary>
        /// Loaded in OnAppearing only while null or empty, so later appearances reuse it.
        /// OnItemAdded appends newly created players.
        /// </summary>
        private List<Player> players;
        /// <summary>
        /// Notified explicitly after players is loaded, because the getter cannot raise a change
        /// itself.
        /// </summary>
        public bool NotEmpty
        {
            get
            {
                return !players.IsNullOrEmpty();
            }
        }

        private Play play;

        /// <summary>
        /// Returns false for co-operative score sheets, where team assignment does not apply.
        /// </summary>
        public bool CanShowTeams
        {
            get
            {
                if (play.ScoreSheet.IsCoop) { return false; }
                return true;
            }
        }

        public PlayerSelectPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The page binds to the play, while searchBar and lblTeam bind to the page itself so they
        /// can read NotEmpty and CanShowTeams.
        /// </summary>
        public PlayerSelectPage(Play play)
        {
            InitializeComponent();
            this.play = play;
            BindingContext = play;
            searchBar.BindingContext = this;
            lblTeam.BindingContext = this;
            selectionList = new List<SelectablePlayer>();
            OnPropertyChanged("ShowTeams");
        }

        protected override void OnAppearing()
        {

            // The flag is consumed here, so only the one appearance that follows it skips the
            // reload and base.OnAppearing. The next appearance does the full refresh.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }
            base.OnAppearing();

            try
            {
                // Hits the database only when nothing is loaded yet. A non-empty list is kept as
                // is.
                if (players.IsNullOrEmpty())
                {
                    players = App.Database.GetAllPlayers();

                    OnPropertyChanged("NotEmpty");
                }

                if (NotEmpty)
                {
                    // AddSelectablePlayer skips players that are already wrapped, so repeated
                    // appearances add only new ones. A player who already has a score in this play
                    // arrives pre-selected.
                    foreach (Player p in players)
                    {
                        AddSelectablePlayer(p);
                    }

                    // Walks backwards so RemoveAt does not shift entries not yet visited. It drops
                    // wrapped named players that are no longer in players. Anonymous entries are
                    // kept, since they are never in players.
                    for (int i = selectionList.Count - 1; i >= 0; i--)
                    {
                        SelectablePlayer ps = selectionList[i];
                        if (!ps.Player.IsAnon && !players.Contains(ps.Player))
                        {
                            selectionList.RemoveAt(i);
                        }
                    }
                }

                Update();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }

        }

        /// <summary>
        /// With no loaded players the list is hidden, even if anonymous entries exist. Otherwise
        /// every branch follows one pattern. A non-empty search keeps names that start with the
        /// text, ignoring case: "jo" keeps "John" and "JOANNA" but not "Bjorn". OrderByDescending
        /// on the bool puts selected entries first, then the Sort key orders the rest. ItemsSource
        /// receives a deferred query, not a materialised list.
        /// </summary>
        private void Update()
        {
            if (players.IsNullOrEmpty())
            {
                listView.IsVisible = false;
                return;
            }
            else
            {
                listView.IsVisible = true;
            }

            // Sort starts as LastPlayDesc because that enum member has value 0.
            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.LastPlayDateTime);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.LastPlayDateTime);
                    }
                    break;
                case enSort.LastPlay:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.LastPlayDateTime);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.LastPlayDateTime);
                    }
                    break;
                case enSort.AlphaDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.Name);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.Name);
                    }
                    break;
                case enSort.Alpha:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.Name);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.Name);
                    }
                    break;
                case enSort.CountDesc:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.PlayCount);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenByDescending(p => p.Player.PlayCount);
                    }
                    break;
                case enSort.Count:
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(p => p.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.PlayCount);
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenBy(p => p.Player.PlayCount);
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a selectable player to the selectionList and returns it, or null if it is already there
        /// </summary>
        private SelectablePlayer AddSelectablePlayer(Player player)
        {
            // A duplicate returns null. ToggleSelect ignores null, so a duplicate is never
            // re-selected through this path.
            if (selectionList.Any(p => p.Player == player))
            {
                return null;
            }

            SelectablePlayer selectablePlayer = new SelectablePlayer
            {
                Player = player
            };

            // PlayerScores may be null here; the null-conditional then leaves the player
            // unselected.
            PlayerScore playerScore = play.PlayerScores?.FirstOrDefault(p => p.PlayerID == player.ID);

            if (playerScore != null)
            {
                selectablePlayer.PlayerScore = playerScore;
                selectablePlayer.Selected = true;
            }

            // Named players are always listed. Anonymous ones are listed only when they already
            // have a score in this play. An anonymous player without a score is still returned,
            // but is not added.
            if (!player.IsAnon || (player.IsAnon && selectablePlayer.Selected))
            {
                selectionList.Add(selectablePlayer);
            }

            return selectablePlayer;
        }

        /// <summary>
        /// Keeps play.PlayerScores in step with the flag and expects it to be non-null. Deselecting
        /// clears the entry and removes the first score with the same PlayerID. Selecting adds a
        /// new score only when no existing score's player has the same name, ignoring case. If one
        /// does, Selected becomes true but PlayerScore is left unchanged. Either way PlayerScores
        /// is re-announced so bindings refresh.
        /// </summary>
        public void ToggleSelect(SelectablePlayer player, bool select)
        {
            if (player == null) return;

            if (select == false)
            {
                player.Selected = false;
                player.PlayerScore = null;
                if (play.PlayerScores.Any(ps => ps.PlayerID == player.Player.ID))
                {
                    play.PlayerScores.Remove(play.PlayerScores.First(ps => ps.PlayerID == player.Player.ID));
                }
            }
            else
            {
                player.Selected = true;
                PlayerScore playerScore = new PlayerScore(play, player.Player, play.ScoreSheet);

                if (!play.PlayerScores.Any(p => p.Player.Name.Equals(player.Player.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    play.PlayerScores.Add(playerScore);
                    player.PlayerScore = playerScore;
                }
            }

            play.OnPropertyChanged("PlayerScores");
        }

        /// <summary>
        /// A null result means Cancel and does nothing. An empty string warns and returns. The
        /// duplicate check compares lowercase names against the trimmed, lowercased input, so "Ann
        /// " is rejected when "ann" exists. The player is saved before it is wrapped and selected.
        /// The list refresh and the achievement check run last.
        /// </summary>
        private async void OnItemAdded(object sender, EventArgs e)
        {
            string Name = await DisplayPromptAsync("New Player", "", "OK", "Cancel", "Player Name");

            if (Name != null)
            {
                if (string.IsNullOrEmpty(Name))
                {
                    await DisplayAlert("No Name", "Please enter a name.", "OK");
                    return;
                }

                // Check player does not already exist
                if (DatabaseBase.Database.ExecuteScalar<int>("Select Count(Name) From Player Where lower(Name) == ?", Name.Trim().ToLower()) > 0)
                {
                    await DisplayAlert("Player Exists", "A player with this name already exists.", "OK");
                    return;
                }

                Player player = new Player();
                player.Name = Name.Trim();
                await player.Save();

                // players may still be null if the page has not appeared yet; the new player then
                // only joins selectionList.
                if (players != null && !players.Contains(player))
                {
                    players.Add(player);
                }

                SelectablePlayer selectablePlayer = AddSelectablePlayer(player);
                ToggleSelect(selectablePlayer, true);

                Update();

                Achievement.Check<PlayerAchievment>(Achievement.enType.Count);
            }
        }

        /// <summary>
        /// Flips the entry's selection. This handler does not call Update, so the selected-first
        /// order is only recomputed on the next Update.
        /// </summary>
        private void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                if (e.Item is SelectablePlayer player)
                {
                    ToggleSelect(player, !player.Selected);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// The team name is "Team " plus the button text, so a button labelled "A" gives "Team A".
        /// Tapping the same team again clears it to an empty string. A score created here is not
        /// added to play.PlayerScores.
        /// </summary>
        private void TeamButton_Clicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                if (button.BindingContext is SelectablePlayer ps)
                {
                    string team = "Team " + button.Text;
                    if (ps.PlayerScore == null)
                    {
                        ps.PlayerScore = new PlayerScore();
                    }

                    if (string.Equals(ps.PlayerScore.Team, team))
                    {
                        ps.PlayerScore.Team = "";
                    }
                    else
                    {
                        ps.PlayerScore.Team = team;
                    }
                }
            }
        }

        /// <summary>
        /// Passes this page so the group page can work with it directly.
        /// </summary>
        private async void GroupButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new GroupSelectPage(this), false);
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// The new value is parsed through its string form, so a whole number such as 3 parses,
        /// while a fractional value fails TryParse and nothing changes.
        /// </summary>
        private async void anonCount_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                if (play == null)
                {
                    await DisplayAlert("No Play", "Something seems to have gone wrong and the play you are adding this player to no longer exists.", "OK");
                    return;
                }

                if (int.TryParse(e.NewValue.ToString(), out int newValue))
                {
                    if (play.PlayerScores == null) { play.PlayerScores = new List<PlayerScore>(); }

                    // The current count of anonymous players is taken from the play's scores, not
                    // from selectionList.
                    int oldValue = play.PlayerScores.Count(ps => ps.Player.IsAnon);

                    if (newValue == oldValue) { return; } // We shouldn't really get to this bit, just a safeguard

                    if (newValue < oldValue)
                    {
                        // remove any anonymous players above the new amount
                        while (newValue < oldValue)
                        {
                            // Removes the last anonymous score and the last anonymous list entry
                            // together, one pair per step, until the count matches.
                            play.PlayerScores.Remove(play.PlayerScores.Last(ps => ps.Player.IsAnon));
                            selectionList.Remove(selectionList.Last(p => p.Player.IsAnon));
                            oldValue--;
                        }
                    }

                    // New anonymous players are numbered from the current count. Going from 2 to 4
                    // adds "Anon 3" and "Anon 4". Each is marked dirty but not saved here, and is
                    // selected straight away with its new score.
                    while (newValue > oldValue)
                    {
                        // add a new anonymous player
                        Player player = new Player()
                        {
                            IsAnon = true,
                            Name = $"Anon {oldValue + 1}",
                            IsDirty = true
                        };
                        PlayerScore playerScore = new PlayerScore(play, player, play.ScoreSheet);
                        play.PlayerScores.Add(playerScore);
                        oldValue++;

                        selectionList.Add(new SelectablePlayer()
                        {
                            Player = player,
                            PlayerScore = playerScore,
                            Selected = true
                        });
                    }

                    // Rebuilt here rather than through Update: it is always ordered selected-first
                    // and then by most recent play, whatever Sort is set to, and it is
                    // materialised with ToList.
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        listView.ItemsSource = selectionList.Where(ps => ps.Player.Name.StartsWith(searchBar.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ps => ps.Selected).ThenByDescending(ps => ps.Player.LastPlayDateTime).ToList();
                    }
                    else
                    {
                        listView.ItemsSource = selectionList.OrderByDescending(ps => ps.Selected).ThenByDescending(ps => ps.Player.LastPlayDateTime).ToList();
                    }

                    play.OnPropertyChanged("PlayerScores");
                    txtAnon.Text = "Anonymous Players";
                    // The label shows the count only when it is above zero, for example "Anonymous
                    // Players (3)".
                    if (oldValue > 0)
                    {
                        txtAnon.Text = "Anonymous Players (" + oldValue + ")";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Last scroll offset seen. It is updated on every event, so the thresholds below apply to
        /// the change between two events, not to a total.
        /// </summary>
        private double prevY = 0.0;
        /// <summary>
        /// Set true once ScrollY has grown, so each animation runs only when the direction flips.
        /// </summary>
        private bool lastDirectionWasUp = false;
        private async void listView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Growth of more than 10 swaps in the plus image, slides the add button 55 units right
            // and fades its text out. Shrinking needs more than 20 to reverse this.
            if (e.ScrollY > prevY && Math.Abs(e.ScrollY - prevY) > 10)
            {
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

        private enSort Sort { get; set; }

        /// <summary>
        /// The current option gets ▼ for descending or ▲ for ascending. Matching uses StartsWith
        /// because the chosen label may carry that arrow. Choosing the active option flips its
        /// direction. A newly chosen option starts descending for last play and play count, and
        /// ascending for alphabetical. For example, with Sort at Alpha, choosing "Alphabetical ▲"
        /// gives AlphaDesc.
        /// </summary>
        private async void Sort_Clicked(object sender, EventArgs e)
        {
            string sortByLastPlay = "Last Play";
            string sortByAlpha = "Alphabetical";
            string sortByCount = "Play Count";

            switch (Sort)
            {
                case enSort.LastPlayDesc:
                    sortByLastPlay += " ▼";
                    break;
                case enSort.LastPlay:
                    sortByLastPlay += " ▲";
                    break;
                case enSort.AlphaDesc:
                    sortByAlpha += " ▼";
                    break;
                case enSort.Alpha:
                    sortByAlpha += " ▲";
                    break;
                case enSort.CountDesc:
                    sortByCount += " ▼";
                    break;
                case enSort.Count:
                    sortByCount += " ▲";
                    break;
            }

            string action = await DisplayActionSheet("Sort By", "Cancel", null, sortByLastPlay, sortByAlpha, sortByCount);

            // The action sheet returns null or "Cancel" when dismissed; both leave Sort and the
            // list unchanged.
            if (action != null && action != "Cancel")
            {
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
                Update();
            }
        }

        /// <summary>
        /// Member order matters: LastPlayDesc comes first so that it is the default value of Sort.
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
    }
}
