/*
 * Lets the user edit or delete one player, using the player object itself as the page's binding
 * context. Both button handlers run their checks first, show an alert and return early when a
 * check fails, and only then change data and pop the page without animation. Any exception is
 * logged instead of thrown, because an async void handler has no caller to receive it.
 */
using System;
using System.Linq;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayerEditPage : ContentPage
    {
        Player Player;

        public PlayerEditPage()
        {
            InitializeComponent();
        }

        public PlayerEditPage(Player player)
        {
            InitializeComponent();
            this.Player = player;

            // Page bindings read and write the player's own properties, so Save sees the edited
            // Name directly.
            base.BindingContext = this.Player;
            Title = this.Player.Name;
        }

        async void OnDeleteClicked(object sender, EventArgs e)
        {
            try
            {
                // Comparing with true means a null PlayerScores counts as no match rather than
                // throwing.
                if (App.ActivePlay != null && App.ActivePlay.PlayerScores?.Any(ps => ps.PlayerID == Player.ID) == true)
                {
                    await DisplayAlert("Cannot Delete", "There is an active play using this player. Discard that play first before deleting this player.", "OK");
                    return;
                }

                if (Player.PlayCount > 0)
                {
                    await DisplayAlert("Cannot Delete", "Cannot delete a player who has plays assigned to them.", "OK");
                    return;
                }

                if (await DisplayAlert("Delete Player", $"Are you sure you want to delete this player?", "Yes", "No"))
                {
                    await Player.Delete();
                    await base.Navigation.PopAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        async void OnSaveClicked(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(Player.Name))
                {
                    await DisplayAlert("No Name", "Please enter a player name.", "OK");
                    return;
                }

                // Other rows are matched case-insensitively on the trimmed name, excluding this
                // ID, so " Ann " collides with a stored "ANN" but not with itself.
                if (DatabaseBase.Database.ExecuteScalar<int>("Select Count(Name) From Player Where ID <> ? and lower(Name) == ?", Player.ID, Player.Name.Trim().ToLower()) > 0)
                {
                    await DisplayAlert("Player Exists", "A player with this name already exists.", "OK");
                    return;
                }

                await Player.Save();

                // Runs after the save, so a count-based check includes this player.
                PelveRa.Achievement.Check<PlayerAchievment>(Achievement.enType.Count);

                await base.Navigation.PopAsync(false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }
    }
}
