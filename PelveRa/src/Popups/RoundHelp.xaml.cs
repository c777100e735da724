/*
 * Shows a popup sized to 80% of the main display that closes with no result when its button is
 * clicked.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.UI.Views;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoundHelp : Popup
    {
        public RoundHelp()
        {
            InitializeComponent();

            // Pixels divided by density give device-independent units, so 1080 px at density 3
            // becomes 360, making the popup 288 wide.
            var w = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            var h = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

            Size = new Size(w * 0.8, h * 0.8);
        }

        void Button_Clicked(object sender, EventArgs e)
        {
            Dismiss(null);
        }
    }
}
