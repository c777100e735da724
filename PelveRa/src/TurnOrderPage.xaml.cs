/*
 * Lets the user edit the turn order of a play's players, or of its teams when inTeams is set. The
 * constructor wraps each PlayerScore in a TurnOrderItem and keeps only the first item per name, so
 * in team mode there is one row per team. When the page appears, rows are bound sorted by
 * TurnOrder, and edits write straight through to the backing PlayerScore. In team mode a text
 * change copies the edited order to the other members of that team, and leaving the page calls
 * play.SetStartPlayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TurnOrderPage : ContentPage
    {
        List<TurnOrderItem> turnOrderItems;
        List<PlayerScore> playerScores;
        Play play;
        bool inTeams;
        Entry currentlyFocused;

        public bool NotEmpty => !turnOrderItems.IsNullOrEmpty();

        public TurnOrderPage(Play play, bool inTeams)
        {
            InitializeComponent();
            this.play = play;
            playerScores = play.PlayerScores;
            turnOrderItems = new List<TurnOrderItem>();
            this.inTeams = inTeams;
            foreach (PlayerScore score in playerScores)
            {
                TurnOrderItem toi = new TurnOrderItem(score, inTeams);
                // The name comparison is ordinal and case-sensitive. For example, players Ann and
                // Bob both on team "Red" give one "Red" row, backed by Ann's score.
                if (!turnOrderItems.Any(p => string.Equals(p.Name, toi.Name)))
                {
                    turnOrderItems.Add(toi);
                }
            }
            BindingContext = this;

        }

        protected override void OnAppearing()
        {
            // While resuming, the flag is cleared and the method returns before base.OnAppearing
            // and before rebinding.
            if (App.IsResuming)
            {
                App.IsResuming = false;
                return;
            }
            base.OnAppearing();
            try
            {
                SetItemSource();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        protected override void OnDisappearing()
        {
            // Runs before base.OnDisappearing, after any turn-order edits have reached the
            // PlayerScores.
            play.SetStartPlayer(inTeams);
            base.OnDisappearing();
        }

        void SetItemSource()
        {
            // An empty list leaves ItemsSource unset.
            if (!NotEmpty) return;
            // OrderBy is deferred, so each enumeration of ItemsSource sorts again by the current
            // TurnOrder values.
            listView.ItemsSource = turnOrderItems.OrderBy(p => p.TurnOrder);
        }

        void Entry_Completed(object sender, EventArgs e)
        {
            Entry ent = sender as Entry;
            if (ent != null)
            {
                TurnOrderItem selectedItem = ent.BindingContext as TurnOrderItem;

                if (selectedItem != null)
                {
                    bool found = false;
                    // Walks rows in sorted order. For rows A, B and C, completing B clears B's
                    // flag and sets C's. Completing the last row only clears its own flag.
                    foreach (object obj in listView.ItemsSource)
                    {
                        TurnOrderItem item = obj as TurnOrderItem;
                        if (item == null) continue;
                        if (found)
                        {
                            item.IsFocused = true;
                            return;
                        }
                        if (item.Name.Equals(selectedItem.Name))
                        {
                            found = true;
                            item.IsFocused = false;
                        }
                    }

                }
            }
        }

        void Entry_Focused(object sender, FocusEventArgs e)
        {
            Entry ent = sender as Entry;
            if (ent != null)
            {
                // Refocusing the same entry returns early and keeps the existing selection.
                if (currentlyFocused == ent) return;
                currentlyFocused = ent;
                this.Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    ent.CursorPosition = 0;
                    // Selects all current text, or nothing when Text is null.
                    ent.SelectionLength = ent.Text != null ? ent.Text.Length : 0;
                });
            }
        }

        void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            Entry ent = sender as Entry;
            if (ent != null && inTeams)
            {
                TurnOrderItem selectedItem = ent.BindingContext as TurnOrderItem;

                if (selectedItem != null)
                {
                    foreach (PlayerScore p in playerScores)
                    {
                        // Skips the row's own PlayerScore and updates every other score whose Team
                        // equals the row's name.
                        if (p != selectedItem.playerScore && selectedItem.Name.Equals(p.Team))
                        {
                            p.TurnOrder = selectedItem.TurnOrder;
                        }
                    }
                }
            }
        }
    }

    public class TurnOrderItem
    {
        public PlayerScore playerScore;
        public string Name { get; set; }
        /// <summary>
        /// Has no storage of its own and reads and writes the wrapped PlayerScore.
        /// </summary>
        public int TurnOrder
        {
            get { return playerScore.TurnOrder; }
            set { playerScore.TurnOrder = value; }
        }

        bool _isFocused;
        public bool IsFocused
        {
            get => _isFocused;
            set
            {
                _isFocused = value;
            }
        }

        public TurnOrderItem(PlayerScore playerscore, bool inTeam)
        {
            playerScore = playerscore;
            // The name comes from the team in team mode and from the player otherwise.
            if (inTeam)
            {
                Name = playerScore.Team;
            }
            else
            {
                Name = playerScore.Player.Name;
            }
        }
    }
}
