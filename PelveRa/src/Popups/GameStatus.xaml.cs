/*
 * Popup sized to 80% of the screen, closed by a button that dismisses it without a result.
 */
using System;
using PelveRa.Popups;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GameStatus : Popup
    {
        public GameStatus(
        )
        {
            this.InitializeComponent();

            // Pixels divided by density give device-independent units, e.g. 1080 px at density
            // 2.75 gives about 393.
            double Width = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            double Height = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

            this.Size = new Size(Width * .8, Height * .8);
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            // Passing null hands the caller no result.
            this.Dismiss(null);
        }
    }
}
