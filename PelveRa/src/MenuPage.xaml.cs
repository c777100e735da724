/*
 * Builds the side menu: a fixed list of sections, a version label, a premium button hidden when
 * App.IsPremium is set, and a tappable active-play panel. The constructor stores this instance in
 * App.MenuPage so other code can call SelectMenuPage or ActivePlayClicked. Changing the list's
 * selection, by tap or through SelectMenuPage, raises ItemSelected, which passes the item's text
 * to App.RootPage.NavigateFromMenu. Exceptions in setup and in the click handlers are logged, not
 * rethrown.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Entries in display order; each Text is the key sent to NavigateFromMenu and matched by
        /// SelectMenuPage.
        /// </summary>
        private List<MenuItem> menuItems;

        public MenuPage()
        {
            InitializeComponent ();

            lblVersion.Text = "v" + VersionTracking.CurrentVersion;
            
            App.MenuPage = this;

            // Read once at construction.
            btnPremium.IsVisible = !App.IsPremium;

            pnlActivePlay.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // A tap shows the active play without reloading its data.
                    ActivePlayClicked(false, true);
                })
            });

            try
            {
                menuItems = new List<MenuItem>
                {
                    new MenuItem()
                    {
                        Text = "Summary",
                        Image = "stats.png"
                    },
                    new MenuItem()
                    {
                        Text = "Plays",
                        Image = "dice.png"
                    },
                    new MenuItem()
                    {
                        Text = "Games",
                        Image = "collection.png"
                    },
                    new MenuItem()
                    {
                        Text = "Players",
                        Image = "Icon_m_outline.png"
                    },
                    new MenuItem()
                    {
                        Text = "Locations",
                        Image = "location.png"
                    },
                    new MenuItem()
                    {
                        Text = "Game Picker",
                        Image = "picker.png"
                    },
                    new MenuItem()
                    {
                        Text = "Achievements",
                        Image = "Achievement.png"
                    },
                    new MenuItem()
                    {
                        Text = "Settings",
                        Image = "settings.png"
                    },
                };

                ListViewMenu.ItemsSource = menuItems;
                // Set before the ItemSelected handler is attached, so preselecting Summary does
                // not navigate.
                ListViewMenu.SelectedItem = menuItems[0];
                ListViewMenu.ItemSelected += async (sender, e) =>
                {
                    // SelectedItem is null when the selection is cleared; the check skips
                    // navigation then.
                    var item = e.SelectedItem as MenuItem;
                    if (item != null)
                        await App.RootPage.NavigateFromMenu(item.Text);
                };
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        public void SelectMenuPage(string menu)
        {
            // First throws InvalidOperationException when no Text matches, e.g. "Stats", so
            // callers must pass an exact menu text.
            ListViewMenu.SelectedItem = menuItems.First(mi => mi.Text == menu);
        }

        /// <summary>
        /// Being async void, callers cannot await it; exceptions are caught and logged inside.
        /// </summary>
        public async void ActivePlayClicked(bool loadData = false, bool switchToActivePlayPage = true)
        {
            try
            {
                // Builds a new PlayPage from App.ActivePlay on every call, and only after
                // initialisation is it shown. The play in progress keeps what it holds: it is
                // not prefilled from the last play.
                PlayPage ppai = new PlayPage(App.ActivePlay);
                await ppai.InitialiseAsync(loadData, false);

                // With false, the page is only initialised and this method does not show it.
                if (switchToActivePlayPage)
                {
                    App.RootPage.NavigateToPlayPage(ppai);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        private void Premium_Clicked(object sender, EventArgs e)
        {
            try
            {
                PremiumPage dp = new PremiumPage();
                App.RootPage.NavigateToPremiumPage(dp);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }
    }
}
