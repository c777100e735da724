/*
 * A Xamarin Community Toolkit popup that sizes itself from the device screen and closes when its
 * button is clicked.
 */
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewExpansionHelp : Popup
    {
        public NewExpansionHelp()
        {
            InitializeComponent();
            
            // Raw pixels divided by density give device-independent units, so a 1080-pixel width
            // at density 2.625 becomes about 411.
            var popupWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            var popupHeight = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;
            
            Size = new Size(popupWidth * 0.8, popupHeight * 0.7);
        }

        private void Button_Clicked(object sender, System.EventArgs e)
        {
            // Closes the popup and returns null as its result.
            this.Dismiss(null);
        }
    }
}
