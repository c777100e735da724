/*
 * Draws a histogram of days between plays, switching between two DaysBetweenStatDictionary sets
 * with a toggle and capping the X range with a slider. CreateDaysBetweenChart stores its arguments
 * so the toggle and slider handlers can redraw by calling it again. The daysBetweenSliderInit flag
 * decides whether the slider is reset to the data's maximum; the toggle clears it, and the slider
 * handler redraws only while it is set.
 */
using OxyPlot;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DaysBetweenHistogram : ContentView
    {
        /// <summary>
        /// While false, the next chart build resets the slider, and slider changes do not redraw.
        /// </summary>
        bool daysBetweenSliderInit = false;
        DaysBetweenStatDictionary betweenPlays, betweenSameGame;
        double screenWidth;

        public DaysBetweenHistogram()
        {
            InitializeComponent();
        }

        public void CreateDaysBetweenChart(DaysBetweenStatDictionary betweenPlays, DaysBetweenStatDictionary betweenSameGame, double screenWidth)
        {
            this.betweenPlays = betweenPlays;
            this.betweenSameGame = betweenSameGame;
            this.screenWidth = screenWidth;

            // If there are no plays between the same game, hide the toggle & show betweenPlays
            DaysBetweenStatDictionary bwToShow = null;
            // With no same-game set the toggle is hidden and the any-game data is always shown.
            if (betweenSameGame == null)
            {
                pnlToggle.IsVisible = false;
                bwToShow = betweenPlays;
            }
            else
            {
                pnlToggle.IsVisible = true;
                if (toggleDaysBetween.IsToggled)
                {
                    bwToShow = betweenSameGame;
                }
                else
                {
                    bwToShow = betweenPlays;
                }
            }

            // Returning here leaves the chart's previous Model in place.
            if (bwToShow.IsNullOrEmpty())
                return;

            // Initialise my max days between slider to the data's max
            double min = bwToShow.Keys.Min(d => double.Parse(d));
            // Keys are numeric strings; the largest is truncated to int and raised to at least 1,
            // e.g. keys "0","3","7.5" give 7, while only "0" gives 1.
            int max = (int)bwToShow.Keys.Max(d => double.Parse(d));
            max = System.Math.Max(1, max);
            if (!daysBetweenSliderInit)
            {
                // The ValueChanged this raises is skipped because the flag is still false.
                sliderDaysBetween.Maximum = max;
                sliderDaysBetween.Value = max;
                daysBetweenSliderInit = true;
            }

            // A dragged value can be fractional; the cast truncates it, so 4.8 caps the chart at
            // 4.
            max = (int)sliderDaysBetween.Value;

            chartDaysBetween.Model = bwToShow.GetPlotModel("Days Between Plays", screenWidth, max);
        }

        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            // Init the max slider at the data max when toggled
            this.daysBetweenSliderInit = false;
            CreateDaysBetweenChart(betweenPlays, betweenSameGame, screenWidth);
        }

        private async void HelpDaysBetween_Clicked(object sender, System.EventArgs e)
        {
            await App.RootPage.DisplayAlert("Days Between Plays Histogram", 
                "This is a histogram which shows how often you go between plays. " +
                "Being a histogram it lumps together values evenly between the min and max X values.\n\n" +
                "The toggle allows you to show the number of days between playing any game, or the number of plays between playing the same game. " +
                "Ie, if you play games A & B on consecutive days it will count as 1 day between plays, " +
                "but won't count the number of days until you play either A or B again if toggled.\n\n" +
                "Use the slider to cull outliers at the top end to get a more detailed view.", "OK");
        }

        private void sliderDaysBetween_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Update when sliders are used
            // As init updates the label & value, wait until that's finished
            if(daysBetweenSliderInit)
                 CreateDaysBetweenChart(betweenPlays, betweenSameGame, screenWidth);
        }
    }
}
