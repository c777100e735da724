/*
 * Converts colours in both directions between Xamarin.Forms and OxyPlot.
 */
using OxyPlot;

namespace PelveRa
{
    public static partial class TaskExtensions
    {
        public static OxyColor ToOxyColour( this Xamarin.Forms.Color colour )
        {
            return OxyColor.Parse( colour.ToHex() );
        }

        public static Xamarin.Forms.Color ToColour( this OxyColor colour )
        {
            // OxyColor channels are bytes, so the integer 0–255 overload of FromRgba is the one
            // chosen.
            return Xamarin.Forms.Color.FromRgba( colour.R, colour.G, colour.B, colour.A );
        }
    }
}
