/*
 * A help popup that sizes itself to part of the screen on creation and closes when its button is
 * clicked.
 */
using System;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewGameHelp : Popup
    {
        public NewGameHelp()
        {
            InitializeComponent();

            //And this sets the popup's size:
            var w = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            var h = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

            // Pixels divided by density give device-independent units, so 1080 px at density 3
            // gives 360, making the width 288.
            Size = new Size(w * .8, h * 0.7);
        }

        void Button_Clicked(object sender, EventArgs e)
        {
            // Closes with a null result.
            Dismiss(null);
        }
    }
}
