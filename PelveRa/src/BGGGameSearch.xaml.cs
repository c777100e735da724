/*
 * Shows search results for a text given at construction and fills in each game's details on
 * demand. InitialiseAsync must be awaited after the constructor to load the list from BGG.Search.
 * Details are fetched through GetGameData when a row without an image scrolls into view, when a
 * context-menu action asks for a refresh, or when a row whose last fetch failed is selected.
 * Selecting a row then closes the page.
 */
using PelveRa.Data;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BGGGameSearch : ContentPage
    {
        private string searchString;

        public BGGGameSearch(string searchString)
        {
            InitializeComponent();
            this.searchString = searchString;
        }

        /// <summary>
        /// Until this runs the list stays empty. A failed search is logged and not rethrown, so
        /// ItemsSource is left unset.
        /// </summary>
        public async Task InitialiseAsync()
        {
            try
            {
                listView.ItemsSource = await BGG.Search(this.searchString);
            }
            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        async void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                var searchItem = e.SelectedItem as Game;
                // Only a game whose earlier fetch failed is fetched again, with one retry. The
                // page is popped whether or not that fetch succeeds, because GetGameData reports
                // failure only through UpdateDataError.
                if (searchItem != null && !String.IsNullOrEmpty(searchItem.UpdateDataError))
                    await GetGameData(searchItem, maxRetry: 1);
                await Navigation.PopAsync(animated: false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Every exception from the update becomes the same UpdateDataError text, so callers never
        /// see a throw. HTTP, socket and cancellation failures are not logged; any other exception
        /// is.
        /// </summary>
        private async Task GetGameData(Game searchItem, int maxRetry)
        {
            try
            {
                await BGG.UpdateGameData(null, new List<Game>() { searchItem }, maxRetry);
            }
            catch (HttpRequestException)
            {
                searchItem.UpdateDataError = "Error retrieving game data";
            }
            catch (SocketException)
            {
                searchItem.UpdateDataError = "Error retrieving game data";
            }
            catch (TaskCanceledException)
            {
                searchItem.UpdateDataError = "Error retrieving game data";
            }
            catch (Exception e)
            {
                searchItem.UpdateDataError = "Error retrieving game data";
                Log.WriteError(e, false);
            }
        }

        private async void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var searchItem = e.Item as Game;
            // An empty Image marks a game whose details have not been loaded yet, and rows without
            // a positive BGGID are skipped. No try block is needed because GetGameData catches
            // everything.
            if (searchItem != null && String.IsNullOrEmpty(searchItem.Image) && searchItem.BGGID > 0)
            {
                await GetGameData(searchItem, maxRetry: 1);
            }
        }

        async void UpdateData(object sender, EventArgs e)
        {
            try
            {
                var menuItem = sender as Xamarin.Forms.MenuItem;
                if (menuItem != null)
                {
                    var game = menuItem.CommandParameter as Game;
                    // A manual refresh allows three retries, while automatic fetches allow one.
                    if (game != null && game.BGGID > 0)
                    {
                        await GetGameData(game, maxRetry: 3);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex, false);
            }
        }
    }
}
