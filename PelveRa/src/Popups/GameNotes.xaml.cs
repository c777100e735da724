/*
 * Shows an editable notes popup prefilled with the given text, and returns the edited text on
 * confirm or null on cancel to the awaiting caller.
 */
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GameNotes : Popup
    {
        public GameNotes(string notes)
        {
            InitializeComponent();
            entryNotes.Text = notes;
        }

        private void Button_Clicked(object sender, System.EventArgs e)
        {
            // The edited text becomes the popup result, even if empty.
            Dismiss(entryNotes.Text);
        }

        private void ButtonCancel_Clicked(object sender, System.EventArgs e)
        {
            // Null lets callers tell a cancel apart from cleared notes.
            Dismiss(null);
        }
    }
}
