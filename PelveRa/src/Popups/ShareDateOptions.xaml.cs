/*
 * Shows a popup for picking a date range to share: all dates, today only, or custom bounds from
 * two date pickers. It returns a DateRange, or null on cancel, through Dismiss. The constructor
 * fills both pickers and binds the view to itself.
 */
using System;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShareDateOptions : Popup
    {
        public enum enSelection {  All, Today, Custom }

        enSelection selection;
        public enSelection Selection {

            get => selection;
            set
            {
                if (selection != value)
                {
                    selection = value;
                    // Notifies only on a real change, so bindings see each new choice once.
                    OnPropertyChanged();

                }
            }


        }

        int earliest;
        public ShareDateOptions(DateTime startDate, DateTime endDate, int earliestYear)
        {
            InitializeComponent();

            earliest = earliestYear;

            // MinValue means no start was given, so it becomes January 1 of earliestYear.
            if (startDate == DateTime.MinValue)
            {
                startDate= new DateTime(earliestYear, 1, 1);
            }
            dateStart.Date = startDate;

            if (endDate == DateTime.MinValue) endDate = DateTime.Now;
            dateEnd.Date = endDate;

            BindingContext = this;
        }

        void DuratinPickerOK_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Selection == enSelection.All)
            {
                // The end is pushed one day past now.
                Dismiss(new DateRange { StartDate = new DateTime(earliest, 1, 1), EndDate = DateTime.Now.AddDays(1) });
                return;
            }

            if (Selection == enSelection.Today)
            {
                Dismiss(new DateRange { StartDate = DateTime.Today, EndDate = DateTime.Today });
                return;
            }

            if (Selection == enSelection.Custom)
                Dismiss(new DateRange { StartDate = dateStart.Date, EndDate = dateEnd.Date });
        }

        void DuratinPickerCancel_Clicked(System.Object sender, System.EventArgs e)
        {
            Dismiss(null);
        }

        /// <summary>
        /// Tapping outside the popup returns null, the same as Cancel.
        /// </summary>
        protected override object GetLightDismissResult()
        {
            return null;
        }
    }
}
