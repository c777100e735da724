/*
 * Tests the game picker, which puts the games that pass its filters on a spinner and starts a play
 * of the chosen one. A shared Start seeds four games with different player ranges and ownership,
 * then opens the picker. Each test drives the host by commands and reads the screen text or the
 * app's static state. One test calls the private spinner method by reflection to pin the vote
 * weighting to exact draws. Another swaps the billing plugin for a fake that always reports a
 * purchase and puts the original back afterwards.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Xunit;

namespace PelveRa.Tests
{
    /// <summary>The random game picker and custom game lists with votes.</summary>
    public class GamesPickerTests
    {
        /// <summary>Azul and Takenoko (2-4 players), Catan (3-4, not owned), Patchwork (2 only).</summary>
        static Host.HostApp Start()
        {
            var host = Boot.Start();
            Seed.Game("Azul", g => { g.MinPlayers = 2; g.MaxPlayers = 4; });
            Seed.Game("Catan", g => { g.MinPlayers = 3; g.MaxPlayers = 4; g.IsOwned = false; });
            Seed.Game("Takenoko", g => { g.MinPlayers = 2; g.MaxPlayers = 4; });
            Seed.Game("Patchwork", g => { g.MinPlayers = 2; g.MaxPlayers = 2; });
            host.Run("menu Game Picker");
            return host;
        }

        [Fact]
        public void Picker_SpinsTheFilteredGamesAndStartsAPlayOfThePick()
        {
            var host = Start();
            // A count of 3 keeps the games whose range includes three, so the two-player-only game
            // drops out while the unowned one stays.
            host.Run("type #1 3");
            Assert.Contains("[Azul | Catan | Takenoko]", host.Run("tap Spin"));
            host.Run("pick spinner Takenoko");
            string screen = host.Run("tap btnNewPlay");

            Assert.StartsWith("== Record Play ==", screen);
            Assert.Contains("lblGame: \"Takenoko\"", screen);
            // The started play becomes the app's active play, held in static state.
            Assert.Equal("Takenoko", App.ActivePlay.Game.Title);
        }

        /// <summary>
        /// At 2 players, the game needing three drops out. At 3 players with unowned games
        /// excluded, only two owned games remain. "Exactly 2" keeps only the game whose range is
        /// two alone, shown as a single label instead of a wheel. At 5 players nothing matches, so
        /// no games text is checked.
        /// </summary>
        [Theory]
        [InlineData("2", false, false, "Wheel spinner: ", "[Azul | Takenoko | Patchwork]")]
        [InlineData("3", false, true, "Wheel spinner: ", "[Azul | Takenoko]")]
        [InlineData("2", true, false, "Only a single game matches this filter criteria", "Label: \"Patchwork\"")]
        [InlineData("5", false, false, "No games match this filter criteria", null)]
        public void Filters_KeepGamesForThePlayerCountAndOwnership(string players, bool exactly, bool excludeUnowned, string shown, string games)
        {
            var host = Start();
            host.Run("type #1 " + players);
            if (exactly)
                host.Run("toggle #2");
            // When no toggle is needed, "show" renders the current screen, so every case asserts
            // on the same kind of text.
            string screen = excludeUnowned ? host.Run("toggle #11") : host.Run("show");

            Assert.Contains(shown, screen);
            if (games != null)
                Assert.Contains(games, screen);
        }

        [Theory]
        [InlineData(0, "Azul")]
        [InlineData(299, "Azul")]
        [InlineData(300, "Catan")]
        [InlineData(399, "Catan")]
        public void Wheel_IsWeightedByTheVotes(int draw, string chosen)
        {
            var host = Start();
            host.Run("tap btnCustom");
            // Rows 4 and 3 are dropped before row 1 is edited, leaving two games with three votes
            // on the first.
            host.Run("row listView 4");                 // Patchwork out
            host.Run("row listView 3");                 // Takenoko out
            host.Run("row listView 1 type #1 3");       // Azul: 3 votes of 4
            // "up" returns to the picker, whose wheel now holds just the two kept games.
            Assert.Contains("[Azul | Catan]", host.Run("up"));

            // The cast needs the picker to be the page on screen after "up".
            var picker = (GamePicker)host.CurrentPage;
            // A spin draws a number below 100 x the votes; this is where each draw lands.
            typeof(GamePicker).GetMethod("SetSpinnerIndex", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(picker, new object[] { draw });
            Assert.Equal(chosen, picker.ChosenGame.Title);
        }

        [Theory]
        [InlineData("Cancel", "== Game Picker ==", "Catan")]
        [InlineData("Go To Active Play", "lblGame: \"Catan\"", "Catan")]
        [InlineData("Discard Active Play", "lblGame: \"Azul\"", "Azul")]
        public void StartingAPlayDuringAnother_OnlyDiscardReplacesIt(string button, string shown, string active)
        {
            var host = Start();
            // The first play is started and left active before the picker is opened again for a
            // second game.
            host.Run("pick spinner Catan");
            host.Run("tap btnNewPlay");
            host.Run("menu Game Picker");
            host.Run("pick spinner Azul");
            host.Run("tap btnNewPlay");
            // Only discarding replaces the active play. Cancelling stays on the picker, and going
            // to the active play shows the first game.
            string screen = host.Run("tap \"" + button + "\"");

            Assert.Contains(shown, screen);
            Assert.Equal(active, App.ActivePlay.Game.Title);
        }

        /// <summary>
        /// Stands in for the billing plugin: connecting succeeds and every purchase comes back as
        /// purchased for the requested product.
        /// </summary>
        sealed class PaidBilling : IInAppBilling
        {
            public Task<bool> ConnectAsync() => Task.FromResult(true);
            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload) =>
                Task.FromResult(new InAppBillingPurchase { State = PurchaseState.Purchased, ProductId = productId, PurchaseToken = "test" });
            public Task DisconnectAsync() => Task.CompletedTask;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PremiumFilters_StayBehindThePurchaseCheck(bool paid)
        {
            // The plugin's current instance is static, so it is saved and put back in finally to
            // keep the fake from reaching other tests.
            var billing = CrossInAppBilling.Current;
            try
            {
                var host = Start();
                if (paid)
                    CrossInAppBilling.Current = new PaidBilling();
                host.Run("tap \"Get Premium\"");
                host.Run("answer OK");
                // Without the purchase, the duration picker stays under an overlay and the host
                // reports the pick as blocked. With the purchase, a long-duration filter leaves no
                // seeded game.
                string screen = host.Run("pick pickerDuration Long > 60m");

                Assert.Equal(paid, App.IsPremium);
                if (paid)
                    Assert.Contains("No games match this filter criteria", screen);
                else
                    Assert.Contains("Error: \"pickerDuration\" is covered by a view drawn over it.", screen);
            }
            finally
            {
                CrossInAppBilling.Current = billing;
            }
        }

        [Fact]
        public void PlayLists_AreSavedLoadedAndDeleted()
        {
            var host = Start();
            host.Run("tap btnCustom");
            host.Run("row listView 4");                 // Patchwork out
            host.Run("row listView 3");                 // Takenoko out
            host.Run("tap \"Save Play List\"");
            // An empty name is refused with an alert and nothing is saved. After OK, the save is
            // tried again with a name.
            Assert.Contains("Alert: No Name -- Please enter a name.", host.Run("answer"));
            host.Run("answer OK");
            host.Run("tap \"Save Play List\"");
            host.Run("answer Friday");
            host.Run("up");
            // Changing the player count changes the wheel, so loading the list afterwards must
            // bring back the two saved games regardless of that filter.
            host.Run("type #1 2");                      // the wheel now holds Azul, Takenoko, Patchwork

            host.Run("tap \"Load Play List\"");
            Assert.Contains("1. Friday | Azul, Catan", host.Run("show"));
            Assert.Contains("Wheel spinner: ", host.Run("row listViewGroups 1"));
            Assert.Contains("[Azul | Catan]", host.Run("show"));

            host.Run("tap \"Load Play List\"");
            // Deleting asks for confirmation; after Yes the row is gone from the screen and from
            // the database.
            host.Run("action listViewGroups 1 Delete");
            Assert.DoesNotContain("Friday", host.Run("answer Yes"));
            Assert.Empty(App.Database.GetPlayLists());
        }
    }
}
