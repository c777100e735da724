/*
 * Holds the image and text shown for one menu entry.
 */
using Xamarin.Forms;

namespace PelveRa
{
    public class MenuItem
    {
        public string Image { get; set; }
        public string Text { get; set; }
    }
}
