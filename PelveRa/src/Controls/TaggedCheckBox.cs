/*
 * Adds a settable Tag object to a CheckBox for callers' own data.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa.Controls
{
    class TaggedCheckBox : CheckBox
    {
        public object Tag { get; set; }
    }
}
