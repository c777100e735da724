/*
 * Shows group statistics for one play, with commands to start a new play, edit this play or delete
 * it. Loading goes through InitialiseAsync, which fills the listGroupStats control and is guarded
 * by needsUpdating so a later appearance does not reload unchanged data. Refresh and the new and
 * edit handlers set that flag so stats are rebuilt. When an active play already exists, new and
 * edit first show the ActivePlay popup, whose answer decides whether to discard that play or go to
 * it. Deleting asks for confirmation, broadcasts "RefreshPlays", then leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelveRa.Controls;
using PelveRa.Popups;
using OxyPlot.Series;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayStatsPage : ContentPage
    {
        /// <summary>
        /// Builds only the XAML; the other constructor chains here and then supplies the play and
        /// list.
        /// </summary>
        public PlayStatsPage()
        {
            InitializeComponent();
        }

        public Play Play { get; set; }
        public List<PieSlice> VictoryCountPieChart;

        private List<Play> playList;
        /// <summary>
        /// Starts true so the first appearance loads; it is cleared only after a load succeeds.
        /// </summary>
        private bool needsUpdating = true;

        public PlayStatsPage(Play play, List<Play> plays) : this()
        {
            Play = play;
            this.playList = plays;
        }

        protected override async void OnAppearing()
        {
            try
            {
                // When the app is resuming, the flag is consumed and loading is skipped, and
                // base.OnAppearing is not called either.
                if (App.IsResuming)
                {
                    App.IsResuming = false;
                    return;
                }

                base.OnAppearing();

                await InitialiseAsync();
            }

            catch (Exception e)
            {
                // Any error is logged here, because an exception leaving an async void method
                // reaches no awaiting caller.
                Log.WriteError(e, true);
            }
        }

        public async ValueTask InitialiseAsync()
        {
            try
            {
                if (!needsUpdating)
                {
                    return;
                }

                listGroupStats.IsGroup = true;

                // Prefers the play held by the control, which Refresh keeps in step, and falls
                // back to the page's Play when the control has none.
                Play play = listGroupStats.Play != null ? listGroupStats.Play : this.Play;

                // Loads stats grouped by player for that play, passing the full play list, the two
                // view names offered, and play.LoadGroupStats as a delegate.
                await listGroupStats.Initialise(DatabaseBase.enPlayerStats.ByPlayer, play, playList, new string[] { "Players", "Players+Roles" }, play.LoadGroupStats);
                listGroupStats.IsVisible = true;

                // Reached only when Initialise did not throw, so a failed load is tried again on
                // the next appearance.
                needsUpdating = false;
            }

            catch (Exception e)
            {
                Log.WriteError(e, true);
            }
        }

        /// <summary>
        /// Points both the page and the control at the new play, resets needsUpdating on the page
        /// and on the inner playStatsControl, then reloads.
        /// </summary>
        public async ValueTask Refresh(Play play)
        {
            this.Play = play;
            listGroupStats.Play = play;
            needsUpdating = true;

            listGroupStats.playStatsControl.needsUpdating = true;
            await InitialiseAsync();
        }

        /// <summary>
        /// With a known game, starts a new play of that game straight away. Without one, it opens
        /// the single-select game list. If an active play exists, the popup decides: Continue
        /// deletes it first, GoTo opens it instead, and any other result does nothing.
        /// </summary>
        private async void NewPlayClicked(object sender, EventArgs e)
        {
            if (listGroupStats?.Play?.Game != null)
            {
                if (App.ActivePlay == null)
                {
                    PlayPage playPage = new PlayPage(listGroupStats.Play.Game);
                    await playPage.InitialiseAsync(true, true);
                    App.RootPage.NavigateToPlayPage(playPage);
                }
                else
                {
                    object result = await Navigation.ShowPopupAsync(new PelveRa.Popups.ActivePlay(false));

                    if (result is PelveRa.Popups.ActivePlay.enActivePlayResult)
                    {
                        switch ((PelveRa.Popups.ActivePlay.enActivePlayResult)result)
                        {
                            case PelveRa.Popups.ActivePlay.enActivePlayResult.Continue:
                                // The existing active play is removed from the database and
                                // App.ActivePlay is cleared before the new page is built.
                                App.Database.DeleteItem(App.ActivePlay);
                                App.ActivePlay = null;
                                PlayPage playPage = new PlayPage(listGroupStats.Play.Game);
                                await playPage.InitialiseAsync(true, true);
                                App.RootPage.NavigateToPlayPage(playPage);
                                break;
                            case PelveRa.Popups.ActivePlay.enActivePlayResult.GoTo:
                                App.MenuPage.ActivePlayClicked(false, true);
                                break;
                        }
                    }
                }
            }
            else
            {
                if (App.ActivePlay == null)
                {
                    GameListPage glp = new GameListPage(GameListPage.enscreenType.SingleSelect);
                    await Navigation.PushAsync(glp, false);
                }
                else
                {
                    object result = await Navigation.ShowPopupAsync(new PelveRa.Popups.ActivePlay(false));

                    if (result is PelveRa.Popups.ActivePlay.enActivePlayResult)
                    {
                        switch ((PelveRa.Popups.ActivePlay.enActivePlayResult)result)
                        {
                            case PelveRa.Popups.ActivePlay.enActivePlayResult.Continue:
                                App.Database.DeleteItem(App.ActivePlay);
                                App.ActivePlay = null;
                                GameListPage glp = new GameListPage(GameListPage.enscreenType.SingleSelect);
                                await Navigation.PushAsync(glp, false);
                                break;
                            case PelveRa.Popups.ActivePlay.enActivePlayResult.GoTo:
                                App.MenuPage.ActivePlayClicked(false, true);
                                break;
                        }
                    }
                }
            }

            // Set on every path, including a dismissed popup, so stats reload on the next load.
            needsUpdating = true;
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (listGroupStats?.Play == null)
            {
                return;
            }

            // Example: with BGGID 12 while logged in, the text reads "This play will be deleted
            // from PelveRa. It will also be deleted from BoardGameGeek." followed by the closing
            // question. With BGGID 0, the first sentence is replaced by "This play will be
            // deleted." and only the question follows.
            string message = "This play will be deleted from PelveRa.";

            if (listGroupStats.Play.BGGID > 0)
            {
                if (Data.BGG.IsLoggedIn)
                {
                    message += " It will also be deleted from BoardGameGeek.";
                }
                else
                {
                    message += " It will not be deleted from BoardGameGeek because you are not logged in or BGG Sync is disabled.";
                }
            }
            else
            {
                message = "This play will be deleted.";
            }

            message += " This cannot be undone, are you sure you want to continue?";

            if (await DisplayAlert("Delete Play", message, "Yes", "No"))
            {
                await listGroupStats.Play.Delete();

                // Sent after the delete is awaited, so pages listening for "RefreshPlays" reload
                // without this play.
                MessagingCenter.Send(App.RootPage, "RefreshPlays");

                // When this page is alone on its stack there is nothing to pop. The menu then
                // switches to the root page's recorded previous page, or to "Plays" when none is
                // recorded.
                if (Navigation.NavigationStack.Count <= 1)
                {
                    if (!string.IsNullOrEmpty(App.RootPage.previousPage))
                    {
                        App.MenuPage.SelectMenuPage(App.RootPage.previousPage);
                    }
                    else
                    {
                        App.MenuPage.SelectMenuPage("Plays");
                    }
                }
                else
                {
                    await Navigation.PopAsync(false);
                }
            }
        }

        /// <summary>
        /// Opens the current play in a PlayPage for editing, pushed onto this page's stack. The
        /// popup is created with true here, where new play passes false; Continue and GoTo are
        /// handled as in NewPlayClicked.
        /// </summary>
        private async void OnEditClicked(object sender, EventArgs e)
        {
            if (listGroupStats?.Play == null)
            {
                return;
            }

            if (App.ActivePlay == null)
            {
                PlayPage pp = new PlayPage(listGroupStats.Play, true);

                await pp.InitialiseAsync(true, true);
                await Navigation.PushAsync(pp, false);
            }
            else
            {
                object result = await Navigation.ShowPopupAsync(new PelveRa.Popups.ActivePlay(true));

                if (result is PelveRa.Popups.ActivePlay.enActivePlayResult)
                {
                    switch ((PelveRa.Popups.ActivePlay.enActivePlayResult)result)
                    {
                        case PelveRa.Popups.ActivePlay.enActivePlayResult.Continue:
                            App.Database.DeleteItem(App.ActivePlay);
                            App.ActivePlay = null;
                            PlayPage pp = new PlayPage(listGroupStats.Play, true);

                            await pp.InitialiseAsync(true, true);
                            await Navigation.PushAsync(pp, false);
                            break;
                        case PelveRa.Popups.ActivePlay.enActivePlayResult.GoTo:
                            App.MenuPage.ActivePlayClicked(false, true);
                            break;
                    }
                }
            }

            // Set even when the popup was dismissed, so stats reload after any edit.
            needsUpdating = true;
        }
    }
}
