/*
 * Loads a resource dictionary from its paired XAML and offers one shared, lazily built instance.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    public partial class NormalScreenStyle : ResourceDictionary
    {
        public static NormalScreenStyle SharedInstance { get; } = new NormalScreenStyle();

        public NormalScreenStyle()
        {
            // Fills the dictionary from the paired XAML; without it the dictionary stays empty.
            InitializeComponent();
        }
    }
}
