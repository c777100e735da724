/*
 * Shows a date wheel in a popup and hands the chosen value back as the popup's result: OK returns
 * the wheel's selected date, while Cancel and light dismiss both return null.
 */
using System;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms.Xaml;
using DurationPicker = PelveRa.Controls.DurationPicker;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MonthPicker : Popup
    {
        public MonthPicker(DateTime startDate, int earliestYear)
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates dateWheel from the XAML.
            dateWheel.Initiliase(startDate, earliestYear, "Select Date");
        }

        //Button Clicks
        private void DuratinPickerOK_Clicked(object sender, EventArgs e)
        {
            // Callers awaiting the popup receive this value.
            Dismiss(dateWheel.SelectedDate);
        }
        private void DuratinPickerCancel_Clicked(object sender, EventArgs e)
        {
            Dismiss(null);
        }

        protected override object GetLightDismissResult()
        {
            return null;    // Dismissed by light dismiss is treated like a cancel and acts as null. Sorry!
        }

    }
}
