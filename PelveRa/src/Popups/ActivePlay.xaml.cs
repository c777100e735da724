/*
 * A Xamarin Community Toolkit popup, bound to App.ActivePlay, asks what to do about the active
 * play and returns the choice as an enActivePlayResult, either from a button's Dismiss call or
 * from light dismissal.
 */
using PelveRa;
using Xamarin.CommunityToolkit.UI.Views;

using Xamarin.Essentials;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActivePlay : Popup
    {
        /// <summary>
        /// Discard, StartNew, New and Continue all equal 0, so a caller cannot tell them apart;
        /// only Cancel (-1) and GoTo (1) differ.
        /// </summary>
        public enum enActivePlayResult { Cancel = -1, Discard = 0, GoTo = 1, StartNew = Discard, New = Discard, Continue = Discard }

        public ActivePlay(bool editingPlay = false)
        {
            BindingContext = App.ActivePlay;
            InitializeComponent();

            if (editingPlay) { lblInfo.Text = "Save or discard the active play before editing this one."; } 
            
            // Pixels divided by density give device-independent units; for example, 1080 px at
            // density 3 is 360 wide, so the popup becomes 288 wide.
            var width = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            var height = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;
            this.Size = new Xamarin.Forms.Size(width * 0.8, height * 0.5);
        }

        /// <summary>
        /// Tapping outside the popup gives the same result as the cancel button.
        /// </summary>
        protected override object GetLightDismissResult()
        {
            return enActivePlayResult.Cancel;
        }

        private void ActivePlay_Clicked(object sender, System.EventArgs e)
        {
            Dismiss(enActivePlayResult.GoTo);
        }
        private void Cancel_Clicked(object sender, System.EventArgs e)
        {
            Dismiss(enActivePlayResult.Cancel);
        }

        private void Discard_Clicked(object sender, System.EventArgs e)
        {
            Dismiss(enActivePlayResult.Discard);
        }
    }
}
