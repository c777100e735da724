/*
 * Shows a popup that preloads a duration picker from a seconds count and, when the play started
 * over two minutes ago, notes its age; it returns the picked duration on OK and null otherwise.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Xamarin.CommunityToolkit.UI.Views;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimerEdit : Popup
    {
        public TimerEdit(int currentDurationSeconds, double minutesSinceCreation)
        {
            InitializeComponent();

            lblCreateTime.IsVisible = false;
            if (minutesSinceCreation > 2)
            {
                lblCreateTime.IsVisible = true;
                lblCreateTime.Text = $"This play was started {Math.Round(minutesSinceCreation)} minutes ago";
            }

            TimeSpan ts = TimeSpan.FromSeconds(currentDurationSeconds);

            // Only hours and minutes carry over: 3725 seconds becomes 1:02:00, and whole days drop
            // out.
            durationPicker.Initiliase(new TimeSpan(ts.Hours, ts.Minutes, 0));
        }

        void DuratinPickerOK_Clicked(object sender, EventArgs e)
        {
            Dismiss(durationPicker.SelectedDuration);
        }
        void DuratinPickerCancel_Clicked(object sender, EventArgs e)
        {
            Dismiss(null);
        }

        /// <summary>
        /// A tap outside the popup returns null, just as Cancel does.
        /// </summary>
        protected override object GetLightDismissResult() => null;
    }
}
