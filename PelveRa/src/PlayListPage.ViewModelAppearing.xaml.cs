/*
 * Refreshes a PlayListPageViewModel binding context each time the page appears, then runs the base
 * appearing logic.
 */
using PelveRa.Database;
using PelveRa.Logic;
using PelveRa.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class PlayListPage : ContentPage
    {
        protected override void OnAppearing()
        {
            // Any other binding context, or none, skips the refresh, but the base call still runs.
            if (BindingContext != null && BindingContext is PlayListPageViewModel)
            {
                PlayListPageViewModel vm = (PlayListPageViewModel)BindingContext;

                vm.RefreshState();
            }

            base.OnAppearing();
        }
    }
}
