/*
 * Shows a help popup that sizes itself to 80% of the main display and closes when its button is
 * clicked.
 */
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewExpansionPlayHelp : Popup
    {
        public NewExpansionPlayHelp()
        {
            InitializeComponent();

            // Dividing by Density turns physical pixels into the device-independent units that
            // Size expects. For example, 1080 pixels at density 3 gives 360, so the popup is 288
            // wide.
            var width = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
            var height = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Height / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;

            Size = new Size(width * .8, height * .8);
        }

        void Button_Clicked(System.Object sender, System.EventArgs e)
        {
            // Closes the popup with a null result.
            Dismiss(null);
        }
    }
}
