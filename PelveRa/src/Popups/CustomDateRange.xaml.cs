/*
 * Shows a popup with start and end date pickers filled in from the caller's values. It closes with
 * a DateRange when OK is pressed, and with null on cancel or a tap outside.
 */
using System;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace PelveRa.Popups
{
    public partial class CustomDateRange : Xamarin.CommunityToolkit.UI.Views.Popup
    {
        public CustomDateRange(DateTime startDate, DateTime endDate, int earliestYear)
        {
            InitializeComponent();
            // MinValue marks an unset start; an earliestYear of 2018 gives 2018-01-01.
            if (startDate == DateTime.MinValue)
            {
                startDate = new DateTime(earliestYear, 1, 1);
            }
            dateStart.Date = startDate;
            // An unset end defaults to the current local date and time.
            if (endDate == DateTime.MinValue)
            {
                endDate = DateTime.Now;
            }
            dateEnd.Date = endDate;
        }
        private void DuratinPickerOK_Clicked(object sender, EventArgs e)
        {
            Dismiss(new DateRange() { StartDate = dateStart.Date, EndDate = dateEnd.Date });
        }
        private void DuratinPickerCancel_Clicked(object sender, EventArgs e)
        {
            Dismiss(null);
        }
        /// <summary>
        /// A tap outside returns null, the same result as cancel.
        /// </summary>
        protected override object GetLightDismissResult()
        {
            return null;
        }
    }

    /// <summary>
    /// The range a date popup is dismissed with.
    /// </summary>
    public class DateRange
    {
        /// <summary>
        /// Both values are copied from the pickers when OK is pressed.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
