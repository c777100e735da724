/*
 * Shows two DaysBetweenStatDictionary sets as one days-between chart on a full page. The chart is
 * built once in the constructor and rebuilt when the allocated size changes after construction.
 * Each build passes the display width in device-independent units rather than the page size.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LargeHistogram : ContentPage
    {
        private DaysBetweenStatDictionary betweenPlays;
        private DaysBetweenStatDictionary betweenSameGame;
        /// <summary>
        /// Set only after the first build, so layout passes during construction do not build the
        /// chart a second time.
        /// </summary>
        private bool isInitialised = false;

        private double height;
        private double width;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width > 0 && height > 0 && isInitialised)
            {
                // Cached dimensions stop rebuilds when layout reports an unchanged size.
                if (width != this.width || height != this.height)
                {
                    this.width = width;
                    this.height = height;
                    CreateFromStatDict();
                }
            }
        }

        public LargeHistogram(DaysBetweenStatDictionary betweenPlays, DaysBetweenStatDictionary betweenSameGame)
        {
            InitializeComponent();

            this.betweenPlays = betweenPlays;
            this.betweenSameGame = betweenSameGame;

            CreateFromStatDict();

            isInitialised = true;
            Title = "Days Between Plays";
        }

        private void CreateFromStatDict()
        {
            // For example, 1080 pixels at density 3 gives a width of 360.
            double viewWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            chart.CreateDaysBetweenChart(betweenPlays, betweenSameGame, viewWidth);
        }
    }
}
